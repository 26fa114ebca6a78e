using System;
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Loyalty.Models
{
    /// <summary>
    /// A discount in percent on every sale between two dates.
    /// </summary>
    public class Promotion
    {
        public object Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        public decimal Discount { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}

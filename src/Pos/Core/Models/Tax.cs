using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class Tax
    {
        public object Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        /// <summary>
        /// A percentage, or an amount per unit when IsFixed is set.
        /// </summary>
        public decimal Rate { get; set; }

        [MaxLength(10)]
        public string Code { get; set; }

        public bool IsFixed { get; set; }

        /// <summary>
        /// The tax is charged on the amount that already includes the other taxes.
        /// </summary>
        public bool IsTaxOnTotal { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Compares the rate and the way it is charged, not the id or the name.
        /// </summary>
        public bool RateEquals(Tax tax)
        {
            return tax != null && this.Rate == tax.Rate && this.IsFixed == tax.IsFixed && this.IsTaxOnTotal == tax.IsTaxOnTotal;
        }
    }
}

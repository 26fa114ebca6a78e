using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// A user's payments summed per payment type.
    /// </summary>
    public class ShiftReport
    {
        public User User { get; set; }

        public List<Payment> Payments { get; set; }
    }
}

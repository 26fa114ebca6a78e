/*
 * A tax paired with the amount of it that was charged.
 */
namespace Brinevex.Pos.Core.Models
{
    public class TaxAmount
    {
        public Tax Tax { get; set; }

        public decimal Value { get; set; }
    }
}

/*
 * A row of sold items: product and group as text, and the quantity.
 */
namespace Brinevex.Pos.Core.Models.Reporting
{
    public class SoldItem
    {
        public string Product { get; set; }

        public string ProductGroup { get; set; }

        public decimal Quantity { get; set; }
    }
}

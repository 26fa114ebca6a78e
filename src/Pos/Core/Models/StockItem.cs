/*
 * A product paired with its quantity in stock.
 */
namespace Brinevex.Pos.Core.Models
{
    public class StockItem
    {
        public Product Product { get; set; }

        public decimal Quantity { get; set; }
    }
}

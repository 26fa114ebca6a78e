/*
 * How a document moves stock; StockHistoryItem.ChangeQuantity adds for In and subtracts for Out.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum StockDirection
    {
        None = 0,
        In = 1,
        Out = 2
    }
}

/*
 * Tells a purchase price from a sale price, stored as 0 and 1.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum PriceType
    {
        PurchasePrice = 0,
        SalePrice = 1
    }
}

/*
 * Says whether a customer discount targets a single product or a product group.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum DiscountTarget
    {
        Product = 0,
        ProductGroup = 1
    }
}

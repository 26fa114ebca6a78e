/*
 * Percent takes a share off the price; Amount subtracts a fixed sum.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum DiscountType
    {
        Percent = 0,
        Amount = 1
    }
}

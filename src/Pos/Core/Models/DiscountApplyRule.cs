/*
 * Declares only one rule, Default, equal to 0.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum DiscountApplyRule
    {
        Default = 0
    }
}

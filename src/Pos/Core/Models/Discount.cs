/*
 * An immutable discount: the constructor sets the value, type and apply rule once, and each
 * property has only a getter.
 */
namespace Brinevex.Pos.Core.Models
{
    public class Discount
    {
        public Discount(decimal value, DiscountType discountType, DiscountApplyRule discountApplyRule)
        {
            this.Value = value;
            this.DiscountType = discountType;
            this.DiscountApplyRule = discountApplyRule;
        }

        /// <summary>
        /// A percentage or an amount, as DiscountType says.
        /// </summary>
        public decimal Value { get; }

        /// <summary>
        /// With Percent, DocumentItem takes Value percent off the line; with Amount, it subtracts
        /// Value from the line total.
        /// </summary>
        public DiscountType DiscountType { get; }

        public DiscountApplyRule DiscountApplyRule { get; }
    }
}

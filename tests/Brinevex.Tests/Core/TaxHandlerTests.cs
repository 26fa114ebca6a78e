/*
 * Checks the tax handler's arithmetic on sales built in memory. Small helpers make a document with
 * a discount, its items and their taxes, and each assertion hands the handler from
 * TaxHandlerResolver one item and one of its taxes. Every item has a quantity of 2, so an item's
 * total is twice its price.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Core
{
    public class TaxHandlerTests
    {
        private static Tax Vat(decimal rate) => new Tax { Name = "VAT", Rate = rate };

        private static DocumentItem Item(decimal price, bool inclusive, params Tax[] taxes)
        {
            // The quantity of 2 doubles every price below: 61 gives 122, 50 gives 100 and 150
            // gives 300.
            var item = new DocumentItem { Product = new Product { Name = "Tea", IsTaxInclusivePrice = inclusive }, Quantity = 2, Price = price };
            item.Taxes.AddRange(taxes);
            return item;
        }

        private static Document Sale(Discount discount, params DocumentItem[] items)
        {
            var document = new Document { Discount = discount };
            document.Items.AddRange(items);
            return document;
        }

        [Fact]
        public void FixedTaxesAndTaxesOnTotalChangeTheTaxAmount()
        {
            var handler = TaxHandlerResolver.GetInstance();
            // A 0 percent discount, so these cases show tax alone with no discount share.
            var none = new Discount(0, DiscountType.Percent, default(DiscountApplyRule));

            // A fixed tax of 1 a unit is taken out of a tax-inclusive price before the rate applies.
            var withFixed = Item(61, true, Vat(20), new Tax { Name = "Eco", Rate = 1, IsFixed = true });
            // Trace: 2 × 61 = 122, less the fixed 2 × 1 = 120, and the 20% held inside 120 is 120
            // − 100 = 20.
            Assert.Equal(20m, handler.GetTaxAmount(Sale(none, withFixed), new[] { withFixed }, withFixed, withFixed.Taxes[0]));

            // A tax on total is charged on the net amount plus the other taxes.
            var onTotal = new Tax { Name = "City", Rate = 5, IsTaxOnTotal = true };
            var compound = Item(50, false, Vat(10), onTotal);
            // Trace: net 2 × 50 = 100, VAT 10% adds 10, and 5% of 110 is 5.5.
            Assert.Equal(5.5m, handler.GetTaxAmount(Sale(none, compound), new[] { compound }, compound, onTotal));
        }

        [Fact]
        public void DocumentDiscountIsSharedOverTheItems()
        {
            var handler = TaxHandlerResolver.GetInstance();
            var first = Item(50, false, Vat(20));
            var second = Item(150, false, Vat(20));

            var percent = Sale(new Discount(10, DiscountType.Percent, default(DiscountApplyRule)), first, second);
            // 10% off the first item's 100 leaves 90.
            Assert.Equal(90m, handler.GetItemTotalAfterCartDiscount(percent, percent.Items, first));
            // The tax-exclusive 20% is taken on the discounted 90, giving 18 and not 20.
            Assert.Equal(18m, handler.GetTaxAmount(percent, percent.Items, first, first.Taxes[0]));

            // An amount is shared in proportion to the item totals: 100 of 400 takes 25 off the first item.
            var amount = Sale(new Discount(100, DiscountType.Amount, default(DiscountApplyRule)), first, second);
            Assert.Equal(75m, handler.GetItemTotalAfterCartDiscount(amount, amount.Items, first));
            // The second item takes the other 75 of the discount: 300 − 75 = 225.
            Assert.Equal(225m, handler.GetItemTotalAfterCartDiscount(amount, amount.Items, second));
        }
    }
}

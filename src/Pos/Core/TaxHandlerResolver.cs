using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Pos.Core
{
    public static class TaxHandlerResolver
    {
        private static readonly TaxHandler instance = new TaxHandler();

        public static TaxHandler GetInstance()
        {
            return instance;
        }
    }

    /// <summary>
    /// Computes an item's total after the document discount and the item's amount of one tax: the figures the
    /// sales reports sum. Rates of taxes that are not fixed are percentages; a fixed tax is an amount per unit.
    /// A tax on total applies to the net amount plus the other taxes.
    /// </summary>
    public class TaxHandler
    {
        /// <summary>
        /// The item's total less its share of the document discount: a percentage discount takes the same
        /// percentage off every item, an amount is shared in proportion to the items' totals.
        /// </summary>
        public decimal GetItemTotalAfterCartDiscount(Document document, IEnumerable<DocumentItem> items, DocumentItem item)
        {
            var discount = document.Discount;

            if (discount == null || discount.Value == 0)
            {
                return item.Total;
            }

            if (discount.DiscountType == DiscountType.Percent)
            {
                return item.Total * (100 - discount.Value) / 100;
            }

            var itemsTotal = items.Sum(x => x.Total);

            return itemsTotal == 0 ? item.Total : item.Total - discount.Value * item.Total / itemsTotal;
        }

        /// <summary>
        /// The amount of a tax that is not fixed on the item, after the document discount. For a tax-inclusive
        /// price the taxes are taken out of the total first.
        /// </summary>
        public decimal GetTaxAmount(Document document, IEnumerable<DocumentItem> items, DocumentItem item, Tax tax)
        {
            var total = GetItemTotalAfterCartDiscount(document, items, item);
            var fixedAmount = item.Taxes.Where(x => x.IsFixed).Sum(x => x.Rate * item.Quantity);
            var simpleRate = item.Taxes.Where(x => !x.IsFixed && !x.IsTaxOnTotal).Sum(x => x.Rate) / 100;
            var onTotalRate = item.Taxes.Where(x => !x.IsFixed && x.IsTaxOnTotal).Sum(x => x.Rate) / 100;

            var net = item.Product != null && item.Product.IsTaxInclusivePrice
                ? (total / (1 + onTotalRate) - fixedAmount) / (1 + simpleRate)
                : total;

            return tax.IsTaxOnTotal
                ? (net * (1 + simpleRate) + fixedAmount) * tax.Rate / 100
                : net * tax.Rate / 100;
        }
    }
}

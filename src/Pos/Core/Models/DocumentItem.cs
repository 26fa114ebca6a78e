using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// A document line. Price is the unit price as entered, with the taxes included when the
    /// product's price includes them. The item discount is a percentage of the line when its
    /// type is Percent, otherwise an amount off the whole line. The document discount is not
    /// applied here.
    /// </summary>
    public class DocumentItem
    {
        public object Id { get; set; }

        public Product Product { get; set; }

        public decimal Quantity { get; set; }

        public decimal ExpectedQuantity { get; set; }

        public decimal Price { get; set; }

        public Discount Discount { get; set; }

        public Package Package { get; set; }

        public List<Tax> Taxes { get; set; } = new List<Tax>();

        /// <summary>
        /// The line total after the item discount.
        /// </summary>
        public decimal Total
        {
            get
            {
                var total = this.Price * this.Quantity;

                if (this.Discount == null)
                {
                    return total;
                }

                return this.Discount.DiscountType == DiscountType.Percent ? total * (100 - this.Discount.Value) / 100 : total - this.Discount.Value;
            }
        }

        /// <summary>
        /// The unit price after the item discount.
        /// </summary>
        public decimal PriceWithDiscount
        {
            get
            {
                if (this.Discount == null)
                {
                    return this.Price;
                }

                if (this.Discount.DiscountType == DiscountType.Percent)
                {
                    return this.Price * (100 - this.Discount.Value) / 100;
                }

                return this.Quantity == 0 ? this.Price : this.Price - this.Discount.Value / this.Quantity;
            }
        }

        /// <summary>
        /// The unit price without the item's taxes.
        /// </summary>
        public decimal PriceBeforeTax => this.RemoveTaxes(this.Price);

        /// <summary>
        /// The unit price after the item discount, without the item's taxes.
        /// </summary>
        public decimal PriceBeforeTaxWithDiscount => this.RemoveTaxes(this.PriceWithDiscount);

        /// <summary>
        /// Takes the taxes out of a unit price that includes them. Fixed taxes are an amount per
        /// unit, the other rates are percentages of the price without tax, and a tax on total is
        /// charged on the price that already includes the other taxes. For example, 122 with a 22 %
        /// tax gives 100.
        /// </summary>
        private decimal RemoveTaxes(decimal price)
        {
            if (this.Product == null || !this.Product.IsTaxInclusivePrice || this.Taxes == null)
            {
                return price;
            }

            decimal fixedAmount = 0, rate = 0, totalRate = 0;

            foreach (var tax in this.Taxes)
            {
                if (tax.IsFixed)
                {
                    fixedAmount += tax.Rate;
                }
                else if (tax.IsTaxOnTotal)
                {
                    totalRate += tax.Rate;
                }
                else
                {
                    rate += tax.Rate;
                }
            }

            return (price / (1 + totalRate / 100) - fixedAmount) / (1 + rate / 100);
        }
    }
}

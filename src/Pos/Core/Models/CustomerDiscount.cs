namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// A customer's discount on one product or one product group. Without an item it applies to
    /// the whole catalogue.
    /// </summary>
    public class CustomerDiscount
    {
        public DiscountTarget DiscountType { get; set; }

        public decimal Value { get; set; }

        public PosItem Item { get; set; }

        public object ItemId => this.Item?.Id;
    }
}

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// One document item's effect on a product's stock.
    /// </summary>
    public class StockHistoryItem
    {
        public Document Document { get; set; }

        public DocumentItem DocumentItem { get; set; }

        public decimal Quantity { get; set; }

        /// <summary>
        /// The stock before this item.
        /// </summary>
        public decimal PreviousStockQuantity { get; set; }

        /// <summary>
        /// The stock after this item.
        /// </summary>
        public decimal QuantityInStock { get; set; }

        public bool IsMatchingExpectedQuantity { get; set; }

        /// <summary>
        /// The quantity with the sign of the document's stock direction: added for In, taken
        /// away for Out, nothing when the document does not move stock.
        /// </summary>
        public decimal ChangeQuantity
        {
            get
            {
                switch (this.Document?.DocumentType?.StockDirection)
                {
                    case StockDirection.In:
                        return this.Quantity;
                    case StockDirection.Out:
                        return -this.Quantity;
                    default:
                        return 0;
                }
            }
        }
    }
}

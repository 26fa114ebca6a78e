/*
 * Criteria for choosing stock items: product groups, which quantities to keep (negative, non-zero
 * or zero) and text to match.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Wildcard, when given, is used instead of Name, Code and Barcode.
    /// </summary>
    public class StockFilter
    {
        public IEnumerable<ProductGroup> ProductGroups { get; set; }

        /// <summary>
        /// True only when the list is non-null and holds at least one group.
        /// </summary>
        public bool HasGroups => this.ProductGroups != null && this.ProductGroups.Any();

        public bool NegativeQuantities { get; set; }

        public bool NonZeroQuantities { get; set; }

        public bool ZeroQuantities { get; set; }

        public string Wildcard { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public string Barcode { get; set; }
    }
}

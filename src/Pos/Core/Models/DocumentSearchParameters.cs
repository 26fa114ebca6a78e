/*
 * Gathers the optional filters for a document search. References pick the user, register,
 * customer, product, type and category. Strings match numbers, and dates bound a range.
 */
using System;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Every criterion is optional; a null one does not filter.
    /// </summary>
    public class DocumentSearchParameters
    {
        public User User { get; set; }

        public CashRegister CashRegister { get; set; }

        public Customer Customer { get; set; }

        public Product Product { get; set; }

        public DocumentType DocumentType { get; set; }

        public DocumentCategory DocumentCategory { get; set; }

        public string DocumentNumber { get; set; }

        public string ReferenceDocumentNumber { get; set; }

        /// <summary>
        /// Nullable, so either end of the date range can stay open.
        /// </summary>
        public DateTime? Start { get; set; }

        public DateTime? End { get; set; }

        /// <summary>
        /// This enum is not nullable, so its default, Any, stands in for "no filter".
        /// </summary>
        public PaidStatus PaidStatus { get; set; }
    }
}

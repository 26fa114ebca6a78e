using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models
{
    public class Document
    {
        public object Id { get; set; }

        public string Number { get; set; }

        public User User { get; set; }

        public Customer Customer { get; set; }

        public CashRegister CashRegister { get; set; }

        public string OrderNumber { get; set; }

        public DateTime Date { get; set; }

        public DateTime StockDate { get; set; }

        public DateTime DueDate { get; set; }

        public decimal Total { get; set; }

        public string ReferenceDocumentNumber { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateUpdated { get; set; }

        public DocumentType DocumentType { get; set; }

        public Warehouse Warehouse { get; set; }

        public string InternalNote { get; set; }

        public string Note { get; set; }

        public Discount Discount { get; set; }

        public PaidStatus PaidStatus { get; set; }

        /// <summary>
        /// The names of the document's payment types, as read from the database.
        /// </summary>
        public string PaymentTypesNames { get; set; }

        /// <summary>
        /// The document comes from another system; it keeps the number it was given.
        /// </summary>
        public bool IsImported { get; set; }

        public List<DocumentItem> Items { get; set; } = new List<DocumentItem>();

        public List<Payment> Payments { get; set; } = new List<Payment>();
    }
}

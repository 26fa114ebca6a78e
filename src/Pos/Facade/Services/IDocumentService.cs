/*
 * Document operations: inserting, updating and deleting documents, and creating a manufacture
 * document from an item of a parent document. It also covers searches, payment types, shift
 * reports per user, document categories and types, numbering and counters, paid status, clock-out,
 * last purchase dates and per-document tax amounts.
 */
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface IDocumentService
    {
        /// <summary>
        /// The purchase and inventory-count categories can be read as properties or through their
        /// Get methods.
        /// </summary>
        DocumentCategory PurchaseDocumentCategory { get; }
        DocumentCategory SalesDocumentCategory { get; }
        DocumentCategory InventoryCountDocumentCategory { get; }
        void InsertDocument(Document document);
        void UpdateDocument(Document document);
        void CreateManufactureDocument(Document parentDocument, DocumentItem item);
        void DeleteDocument(Document document);
        /// <summary>
        /// Three ways to search: by user, register and dates; by register and dates; or by a
        /// search-parameters object.
        /// </summary>
        IEnumerable<Document> GetDocuments(User user, CashRegister cashRegister, DateTime start, DateTime end);
        IEnumerable<Document> GetDocuments(CashRegister cashRegister, DateTime start, DateTime end);
        IEnumerable<Document> GetDocuments(DocumentSearchParameters search);
        Document GetDocument(object id);
        string GetNextCashReceiptNumber();
        IEnumerable<PaymentType> GetPaymentTypes();
        void SavePaymentType(PaymentType paymentType);
        void DeletePaymentType(PaymentType paymentType);
        ShiftReport GetShiftReport(object userId);
        IEnumerable<ShiftReport> GetShiftReports();
        IEnumerable<ShiftReport> GetShiftReports(DateTime date);
        IEnumerable<ShiftReport> GetUserTotalShiftReports(DateTime date);
        IEnumerable<DocumentCategory> GetDocumentCategories();
        DocumentType GetDefaultDocumentType();
        DocumentType GetDefaultRefundDocumentType();
        IEnumerable<DocumentType> GetDocumentTypes();
        int GetLastDocumentId();
        /// <summary>
        /// Unlike the parameterless overload, this one takes a document type and a year and returns
        /// the id as an object rather than an int.
        /// </summary>
        object GetLastDocumentId(object documentTypeId, int year);
        PaymentType GetPaymentTypeByShortcutKey(string shortcutKey);
        DocumentCategory GetPurchaseDocumentCategory();
        DocumentCategory GetInventoryCountDocumentCategory();
        int GetNumberOfInventoryCounts();
        void SetPaidStatus(object id, PaidStatus status);
        void ClockOut(CashRegister cashRegister, IEnumerable<object> usersIds);
        int GetDefaultSalesDocumentCounter();
        void SaveDefaultDocumentCounter(int counter);
        /// <summary>
        /// Returns the next number as text from the document alone, whereas
        /// IDocumentNumberService.GetNextDocumentNumberFor takes the counter explicitly.
        /// </summary>
        string GetNextDocumentNumber(Document document);
        IEnumerable<EntityDate> GetLastPurchaseDate(IEnumerable<object> productIds);
        void ChangeCustomer(Document document, Customer customer);
        bool IsTaxUsed(object taxId);
        /// <summary>
        /// Returns the document's taxes as TaxAmount pairs of tax and value.
        /// </summary>
        IEnumerable<TaxAmount> GetDocumentTaxes(object id);
    }
}

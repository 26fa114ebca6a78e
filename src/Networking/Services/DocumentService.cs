/*
 * Handles sales and other documents: numbering, insert, update and delete, plus lookups of payment
 * types, document types, categories, shift reports and counters. Inserts, updates and deletes go
 * through OperationQueue. An insert takes a number from a per-type, per-year counter, attaches the
 * current cash register when needed, passes the document to DocumentChangeHandler and then
 * advances the counter. A delete steps that counter back when the removed document was the last of
 * its type and year. Document types and categories are loaded once per instance and cached, and
 * the category and default-type getters pick entries from those caches.
 */
using Brinevex.Common.Logging;
using Brinevex.Data.Exceptions;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Brinevex.Networking.Services
{
    /// <summary>
    /// Document service to handle with sales documents.
    /// </summary>
    public class DocumentService : CashRegisterAwareService, IDocumentService
    {
        private PaymentTypeRepository paymentTypeRepository = new PaymentTypeRepository();

        /// <summary>
        /// Cached result of GetDocumentTypes. It is null until the first call and is not reloaded
        /// by this instance after that.
        /// </summary>
        private IEnumerable<DocumentType> documentTypes;

        private DocumentRepository documentRepository = new DocumentRepository();

        private CounterRepository counterRepository = new CounterRepository();

        private DocumentTypeRepository documentTypeRepository = new DocumentTypeRepository();

        private IEnumerable<DocumentCategory> _documentCategories;

        /// <summary>
        /// Filled on first use by GetDefaultDocumentType and GetDefaultRefundDocumentType.
        /// </summary>
        private DocumentType _defaultDocumentType, _defaultRefundDocumentType;

        private DocumentCategory _salesDocumentCategory, _inventoryCountDocumentCategory, _purchaseDocumentCategory;

        /// <summary>
        /// Document inserts, changes and removals are passed to this handler. It is built on the
        /// same repository instance that documentRepository holds.
        /// </summary>
        private DocumentChangeHandler documentProcessor;

        public DocumentService()
        {
            documentProcessor = new DocumentChangeHandler(documentRepository);
        }

        /// <summary>
        /// Gets document category with Id == 1 (purchase).
        /// </summary>
        public DocumentCategory PurchaseDocumentCategory
        {
            get
            {
                // First throws InvalidOperationException if the loaded categories have no entry
                // with Id 1. The same holds for Ids 2 and 3 in the getters below.
                if (_purchaseDocumentCategory == null)
                {
                    _purchaseDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(1));
                }
                return _purchaseDocumentCategory;
            }
        }

        /// <summary>
        /// Gets document category with Id == 2 (sales).
        /// </summary>
        public DocumentCategory SalesDocumentCategory
        {
            get
            {
                if (_salesDocumentCategory == null)
                {
                    _salesDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(2));
                }
                return _salesDocumentCategory;
            }
        }

        /// <summary>
        /// Gets document category with Id == 3 (inventory count).
        /// </summary>
        public DocumentCategory InventoryCountDocumentCategory
        {
            get
            {
                if (_inventoryCountDocumentCategory == null)
                {
                    _inventoryCountDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(3));
                }
                return _inventoryCountDocumentCategory;
            }
        }

        private string GetCounterKey(Document document)
        {
            return GetCounterKey(document.DocumentType, document.Date);
        }

        /// <summary>
        /// Counters are keyed by document type code and calendar year, so each year has its own
        /// counter. A type coded R uses "R_" followed by the four-digit year of the document date.
        /// </summary>
        private string GetCounterKey(DocumentType documentType, DateTime date)
        {
            return string.Format("{0}_{1}", documentType.Code, date.Year);
        }

        /// <summary>
        /// Inserts new document.
        /// </summary>
        /// <param name="document">Document</param>
        public void InsertDocument(Document document)
        {
            // All steps run inside one queued operation, so numbering, insert and counter
            // increment happen in this order. The number is counter plus one, computed before the
            // insert, and the counter itself is advanced only after the handler has added the
            // document.
            OperationQueue.Enqueue(() =>
            {
                // Set document number.
                if (!document.IsImported || string.IsNullOrEmpty(document.Number))
                {
                    // Every non-imported document gets a fresh number. Imported documents keep the
                    // number they came with unless it is null or empty.
                    document.Number = GetNextDocumentNumber(document);
                }

                // Set cash register for the specified document type (category: sales, with stock direction).
                if (document.CashRegister == null && document.DocumentType.DocumentCategory.Id.Equals(SalesDocumentCategory.Id) && document.DocumentType.StockDirection != StockDirection.None)
                {
                    // A register is attached only when none is set, the type is in the sales
                    // category and the type moves stock. Types with StockDirection.None keep a
                    // null register.
                    document.CashRegister = CurrentCashRegister;
                }

                // Insert document
                documentProcessor.OnDocumentAdded(document);

                // Increment counter.
                counterRepository.Increment(GetCounterKey(document));
            });
        }

        /// <summary>
        /// Updates document.
        /// </summary>
        /// <param name="document">Document to update</param>
        public void UpdateDocument(Document document)
        {
            // Updates are queued like inserts, so they run in order with them. Numbering and
            // counters are left unchanged.
            OperationQueue.Enqueue(() => documentProcessor.OnDocumentModified(document));
        }

        public void CreateManufactureDocument(Document parentDocument, DocumentItem item)
        {

        }

        public void DeleteDocument(Document document)
        {
            OperationQueue.Enqueue(() =>
            {
                // The last Id for this type and year is read before removal, because once the
                // document is gone it can no longer be matched as the last one.
                var lastDocumentId = GetLastDocumentId(document.DocumentType.Id, document.Date.Year);

                documentProcessor.OnDocumentRemoved(document);

                // Example: the counter stands at 42 and the deleted document is the newest of its
                // type and year, so the counter becomes 41 and the next insert is again numbered
                // from 42. Deleting an older document leaves the counter as it is.
                if (document.Id.Equals(lastDocumentId))
                {
                    // Deleted document is the last one, "decrement" counter.
                    var counterKey = GetCounterKey(document);
                    var current = counterRepository.GetValue(counterKey);
                    counterRepository.SetCounter(counterKey, current - 1);
                }
            });
        }

        /// <summary>
        /// Gets list of documents by user receipts.
        /// </summary>
        /// <param name="user">User to get receipts for.</param>
        /// <param name="start">Start date</param>
        /// <param name="end">End date</param>
        /// <returns>List of documents.</returns>
        public IEnumerable<Document> GetDocuments(User user, CashRegister cashRegister, DateTime start, DateTime end)
        {
            // Limits the search to the sales category as well as the given user, register and date
            // range. The overload below does the same without the user.
            return GetDocuments(new DocumentSearchParameters
            {
                CashRegister = cashRegister,
                User = user,
                Start = start,
                End = end,
                DocumentCategory = SalesDocumentCategory
            });
        }

        /// <summary>
        /// Gets list of documents by cash register.
        /// </summary>
        public IEnumerable<Document> GetDocuments(CashRegister cashRegister, DateTime start, DateTime end)
        {
            return GetDocuments(new DocumentSearchParameters
            {
                CashRegister = cashRegister,
                Start = start,
                End = end,
                DocumentCategory = SalesDocumentCategory
            });
        }

        public IEnumerable<Document> GetDocuments(DocumentSearchParameters search)
        {
            return documentRepository.Search(search);
        }

        /// <summary>
        /// Gets document by its id.
        /// </summary>
        /// <param name="id">Document's id.</param>
        /// <returns>Document</returns>
        public Document GetDocument(object id)
        {
            return documentRepository.GetById(id);
        }

        public string GetNextCashReceiptNumber()
        {
            // A single counter that, unlike document numbers, does not depend on type or year. The
            // value Increment returns becomes the receipt number text.
            const string counterName = "CashReceiptNumber";

            return counterRepository.Increment(counterName).ToString();
        }

        /// <summary>
        /// Gets list of all payment types.
        /// </summary>
        /// <returns>List of all payment types.</returns>
        public IEnumerable<PaymentType> GetPaymentTypes()
        {
            return paymentTypeRepository.All();
        }
        /// <summary>
        /// Saves (inserts or updates) payment type.
        /// </summary>
        /// <param name="paymentType">Payment type to save.</param>
        public void SavePaymentType(PaymentType paymentType)
        {
            // A null Id marks a new payment type to insert. Any other value updates the existing
            // row.
            if (paymentType.Id == null)
            {
                paymentTypeRepository.Insert(paymentType);
            }
            else
            {
                paymentTypeRepository.Update(paymentType);
            }
        }
        /// <summary>
        /// Deletes payment type.
        /// </summary>
        /// <param name="paymentType">Payment type to delete.</param>
        public void DeletePaymentType(PaymentType paymentType)
        {
            // A repository constraint failure is rethrown as DataViolationException with the same
            // message. Other exceptions pass through unchanged.
            try
            {
                paymentTypeRepository.Delete(paymentType.Id);
            }
            catch (DataConstraintException exc)
            {
                throw new DataViolationException(exc.Message);
            }
        }

        public ShiftReport GetShiftReport(object userId)
        {
            // Shift reports are scoped to the current cash register. If the service reports no
            // current register, reading its Id throws NullReferenceException.
            return documentRepository.GetShiftReport(userId, CurrentCashRegister.Id);
        }

        /// <summary>
        /// Gets list of shift reports (recent for all users).
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ShiftReport> GetShiftReports()
        {
            return documentRepository.GetShiftReports(CurrentCashRegister.Id);
        }

        public IEnumerable<ShiftReport> GetShiftReports(DateTime date)
        {
            return documentRepository.GetShiftReports(CurrentCashRegister.Id, date);
        }

        public IEnumerable<ShiftReport> GetUserTotalShiftReports(DateTime date)
        {
            return documentRepository.GetShiftReports(CurrentCashRegister.Id, date);
        }

        public IEnumerable<DocumentCategory> GetDocumentCategories()
        {
            // Loaded from the repository once and reused by the three category getters.
            if (_documentCategories == null)
            {
                _documentCategories = documentTypeRepository.GetDocumentCategories();
            }

            return _documentCategories;
        }

        public DocumentType GetDefaultDocumentType()
        {
            if (_defaultDocumentType == null)
            {
                // The default sales type is the first type in category 2 whose stock goes out. The
                // refund default below is the first one whose stock comes in. First throws if no
                // such type is loaded.
                _defaultDocumentType = GetDocumentTypes().First(x => x.DocumentCategory.Id.Equals(2) && x.StockDirection == StockDirection.Out);
            }
            return _defaultDocumentType;
        }

        public DocumentType GetDefaultRefundDocumentType()
        {
            if (_defaultRefundDocumentType == null)
            {
                _defaultRefundDocumentType = GetDocumentTypes().First(x => x.DocumentCategory.Id.Equals(2) && x.StockDirection == StockDirection.In);
            }
            return _defaultRefundDocumentType;
        }

        /// <summary>
        /// Gets all document types.
        /// </summary>
        /// <returns>Document types</returns>
        public IEnumerable<DocumentType> GetDocumentTypes()
        {
            if (documentTypes == null)
            {
                documentTypes = documentTypeRepository.All();
            }

            return documentTypes;
        }

        public int GetLastDocumentId()
        {
            return documentRepository.GetLastDocumentId();
        }

        public object GetLastDocumentId(object documentTypeId, int year)
        {
            return documentRepository.GetLastDocumentId(documentTypeId, year);
        }

        public PaymentType GetPaymentTypeByShortcutKey(string shortcutKey)
        {
            return paymentTypeRepository.GetByShortcutKey(shortcutKey);
        }

        public DocumentCategory GetPurchaseDocumentCategory()
        {
            return PurchaseDocumentCategory;
        }

        public DocumentCategory GetInventoryCountDocumentCategory()
        {
            return InventoryCountDocumentCategory;
        }

        public int GetNumberOfInventoryCounts()
        {
            return documentRepository.GetNumberOfInventoryCounts();
        }

        public void SetPaidStatus(object id, PaidStatus status)
        {
            documentRepository.SetPaidStatus(id, status);
        }

        public void ClockOut(CashRegister cashRegister, IEnumerable<object> usersIds)
        {
            // Start Clock Out
            documentRepository.ClockOut(cashRegister.Id, usersIds);
        }

        public int GetDefaultSalesDocumentCounter()
        {
            // Reads the counter of the default sales type for the current calendar year.
            // InsertDocument advances that same key for such documents dated this year.
            return counterRepository.GetValue(GetCounterKey(GetDefaultDocumentType(), DateTime.Today));
        }

        public void SaveDefaultDocumentCounter(int counter)
        {
            // Overwrites that counter. Example: saving 100 makes the next default sales document
            // dated this year take its number from 101.
            counterRepository.SetCounter(GetCounterKey(GetDefaultDocumentType(), DateTime.Today), counter);
        }

        public string GetNextDocumentNumber(Document document)
        {
            // The counter is only read here, not changed. Example: a stored value of 41 passes 42
            // to the number service, and a second call before any insert gives 42 again.
            var counterValue = counterRepository.GetValue(GetCounterKey(document.DocumentType, document.Date));
            counterValue++;
            // The number's format comes from the IDocumentNumberService the container resolves. It
            // receives the document and the counter value.
            return BrinevexContainer.Resolve<IDocumentNumberService>().GetNextDocumentNumberFor(document, counterValue);
        }

        public IEnumerable<EntityDate> GetLastPurchaseDate(IEnumerable<object> productIds)
        {
            return documentRepository.GetLastPurchaseDate(productIds);
        }

        public void ChangeCustomer(Document document, Customer customer)
        {
            documentRepository.SetCustomer(document, customer);
        }

        public bool IsTaxUsed(object taxId)
        {
            return documentRepository.TaxExistsInDocuments(taxId);
        }

        public IEnumerable<TaxAmount> GetDocumentTaxes(object id)
        {
            return documentRepository.GetDocumentTaxes(id);
        }
    }
}

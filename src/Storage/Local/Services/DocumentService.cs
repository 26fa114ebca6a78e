/*
 * Handles sales and other documents in the local database: insert, update, delete and search, plus
 * shift reports, payment types, and document types and categories. Document numbers come from a
 * named counter per document type and year. GetNextDocumentNumber reads that counter plus one and
 * formats it through a document number service from the container. InsertDocument then stores the
 * document and increments the counter. DeleteDocument decrements it again when the newest document
 * of that type and year is removed. Document types, categories, the default sale and refund types,
 * and the three well-known categories are cached per instance after their first load.
 */
using Brinevex.Data.SQLite;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Brinevex.Storage.Local.Services
{
    public class DocumentService : LocalService, IDocumentService
    {
        #region Fields

        /// <summary>
        /// Loaded once per instance on first use. Later changes in the database are not seen until
        /// a new service is created.
        /// </summary>
        private IEnumerable<DocumentType> _documentTypes;
        private IEnumerable<DocumentCategory> _documentCategories;

        private DocumentType _defaultDocumentType;
        private DocumentType _defaultRefundDocumentType;

        private DocumentCategory _salesDocumentCategory;
        private DocumentCategory _inventoryCountDocumentCategory;
        private DocumentCategory _purchaseDocumentCategory;

        /// <summary>
        /// Picks the category with id 1L from the cached list. Equals(1L) only matches when the
        /// boxed id is a long, so an Int32 id with the same value would not match. First throws if
        /// no category matches.
        /// </summary>
        public DocumentCategory PurchaseDocumentCategory
        {
            get
            {
                if (_purchaseDocumentCategory == null)
                {
                    _purchaseDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(1L));
                }

                return _purchaseDocumentCategory;
            }
        }

        /// <summary>
        /// Category id 2L. The default sale and refund document types are also chosen from this
        /// category.
        /// </summary>
        public DocumentCategory SalesDocumentCategory
        {
            get
            {
                if (_salesDocumentCategory == null)
                {
                    _salesDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(2L));
                }

                return _salesDocumentCategory;
            }
        }

        /// <summary>
        /// Category id 3L, found and cached the same way as the other two.
        /// </summary>
        public DocumentCategory InventoryCountDocumentCategory
        {
            get
            {
                if (_inventoryCountDocumentCategory == null)
                {
                    _inventoryCountDocumentCategory = GetDocumentCategories().First(x => x.Id.Equals(3L));
                }

                return _inventoryCountDocumentCategory;
            }
        }

        private PaymentTypeRepository paymentTypeRepository = new PaymentTypeRepository();
        private DocumentRepository documentRepository = new DocumentRepository();
        private CounterRepository counterRepository = new CounterRepository();
        private DocumentTypeRepository documentTypeRepository = new DocumentTypeRepository();

        #endregion Fields

        #region Constructors

        public DocumentService() : base()
        {
            this.InitializeService();
        }

        public DocumentService(String dataFile) : base(dataFile)
        {
            this.InitializeService();
        }

        #endregion

        private void InitializeService()
        {
            this.InitializeRepositories();
        }

        private void InitializeRepositories()
        {
            this.paymentTypeRepository = this.InitializeRepository<PaymentTypeRepository>();
            this.documentRepository = this.InitializeRepository<DocumentRepository>();
            this.counterRepository = this.InitializeRepository<CounterRepository>();
            this.documentTypeRepository = this.InitializeRepository<DocumentTypeRepository>();
        }

        #region IDocumentService

        private static String GetCounterName(Document document)
        {
            return GetCounterName(document.DocumentType, document.Date);
        }

        /// <summary>
        /// The counter key combines the type code and the calendar year of the date. For example,
        /// type code X and a date in year Y give "Document.X.Y", so numbering restarts for each
        /// type each year.
        /// </summary>
        private static String GetCounterName(DocumentType documentType, DateTime date)
        {
            return String.Format("Document.{0}.{1}", documentType.Code, date.Year);
        }

        /// <summary>
        /// Changes customer for the document
        /// </summary>
        /// <param name="document">Document</param>
        /// <param name="customer">Customer</param>
        public void ChangeCustomer(Document document, Customer customer)
        {
            this.documentRepository.SetCustomer(document, customer);
        }

        /// <summary>
        /// Clock out user
        /// </summary>
        public void ClockOut(CashRegister cashRegister, IEnumerable<Object> usersIds)
        {
            this.documentRepository.ClockOut(usersIds);
        }

        /// <summary>
        /// Inserts an document object
        /// </summary>
        /// <param name="document">Document</param>
        public void InsertDocument(Document document)
        {
            // An imported document keeps its own number when it has one. Every other document, and
            // an imported one without a number, is numbered here from the counter before the
            // insert.
            if (!document.IsImported || string.IsNullOrEmpty(document.Number))
            {
                document.Number = GetNextDocumentNumber(document);
            }

            this.documentRepository.Insert(document);

            // The counter moves forward only after the insert. It is incremented for imported
            // documents as well, even when they kept their own number.
            this.counterRepository.Increment(GetCounterName(document));
        }

        /// <summary>
        /// Updates a document object
        /// </summary>
        /// <param name="document">Document</param>
        public void UpdateDocument(Document document)
        {
            this.documentRepository.Update(document);
        }

        public void CreateManufactureDocument(Document parentDocument, DocumentItem item)
        {
        }

        /// <summary>
        /// Deletes a document object
        /// </summary>
        /// <param name="document">Document</param>
        public void DeleteDocument(Document document)
        {
            // The last id for this type and year is read before the delete, while the document is
            // still in the table, so it can be compared with the deleted document's id.
            var lastId = GetLastDocumentId(document.DocumentType.Id, document.Date.Year);

            this.documentRepository.Delete(document.Id);

            // Only the newest document of its type and year gives its number back. Deleting an
            // older one leaves a gap. Equals compares the boxed ids, so both must have the same
            // numeric type.
            if (document.Id.Equals(lastId))
            {
                var counterName = GetCounterName(document);

                var currentCounter = this.counterRepository.GetValue(counterName);

                // For example, if the counter is 42 and document 42 of that type and year is
                // deleted, the counter becomes 41 and the next insert gets 42 again.
                this.counterRepository.SetCounter(counterName, currentCounter - 1);
            }
        }

        /// <summary>
        /// Gets a list of documents for the given date range
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="start">Start</param>
        /// <param name="end">End</param>
        public IEnumerable<Document> GetDocuments(User user, CashRegister cashRegister, DateTime start, DateTime end)
        {
            // The user and date range are put into a search limited to the sales category and
            // passed to the general search overload.
            return this.GetDocuments(new DocumentSearchParameters()
            {
                User = user,
                Start = start,
                End = end,
                DocumentCategory = this.SalesDocumentCategory
            });
        }

        public IEnumerable<Document> GetDocuments(CashRegister cashRegister, DateTime start, DateTime end)
        {
            return this.GetDocuments(new DocumentSearchParameters()
            {
                Start = start,
                End = end,
                DocumentCategory = this.SalesDocumentCategory
            });
        }

        public IEnumerable<Document> GetDocuments(DocumentSearchParameters search)
        {
            return this.documentRepository.Search(search);
        }

        /// <summary>
        /// Get document by id
        /// </summary>
        /// <param name="id">Document id</param>
        public Document GetDocument(Object id)
        {
            return this.documentRepository.GetById(id);
        }

        /// <summary>
        /// The receipt counter is incremented in the same call that produces the number. Document
        /// numbers, in contrast, are only read in GetNextDocumentNumber and advanced later by
        /// InsertDocument.
        /// </summary>
        public string GetNextCashReceiptNumber()
        {
            return counterRepository.Increment("Cash.Receipt").ToString();
        }

        #endregion

        #region Report

        public ShiftReport GetShiftReport(Object userId)
        {
            return this.documentRepository.GetShiftReport(userId);
        }

        public IEnumerable<ShiftReport> GetShiftReports()
        {
            return this.documentRepository.GetShiftReports();
        }

        public IEnumerable<ShiftReport> GetShiftReports(DateTime date)
        {
            return this.documentRepository.GetShiftReports(date);
        }

        public IEnumerable<ShiftReport> GetUserTotalShiftReports(DateTime date)
        {
            return this.documentRepository.GetShiftReports(date);
        }

        #endregion

        #region Document number 

        /// <summary>
        /// Gets a next document number for the specified document type
        /// </summary>
        /// <param name="document">Document</param>
        public string GetNextDocumentNumber(Document document)
        {
            // This only reads the counter for the document's type and year and does not change it.
            // Two calls before an insert return the same number.
            var value = this.counterRepository.GetValue(GetCounterName(document.DocumentType, document.Date));

            // For example, a stored value of 41 proposes 42, which is the value InsertDocument
            // will store once it increments.
            value++;

            var service = BrinevexContainer.Resolve<Pos.Facade.IDocumentNumberService>();

            // The numeric value is cast to Int32 and the container's number service turns it into
            // the document number string.
            return service.GetNextDocumentNumberFor(document, (Int32)value);
        }

        #endregion

        public override void Dispose(Boolean disposing)
        {
            base.Dispose(disposing);

            this.paymentTypeRepository.Dispose();
        }

        #region Document types / categories

        public IEnumerable<DocumentCategory> GetDocumentCategories()
        {
            if (this._documentCategories == null)
            {
                this._documentCategories = this.documentTypeRepository.GetDocumentCategories();
            }

            return this._documentCategories;
        }

        /// <summary>
        /// Gets the default document type
        /// </summary>
        public DocumentType GetDefaultDocumentType()
        {
            if (_defaultDocumentType == null)
            {
                // The default sale type is the first type in the sales category (2L) that moves
                // stock out. First throws when there is none.
                _defaultDocumentType = GetDocumentTypes().First(x => x.DocumentCategory.Id.Equals(2L) && x.StockDirection == StockDirection.Out);
            }

            return _defaultDocumentType;
        }

        /// <summary>
        /// Gets the default document type for the refund document
        /// </summary>
        public DocumentType GetDefaultRefundDocumentType()
        {
            if (_defaultRefundDocumentType == null)
            {
                // A refund uses the sales category type that moves stock in, which is the opposite
                // direction from the default sale type.
                _defaultRefundDocumentType = GetDocumentTypes().First(x => x.DocumentCategory.Id.Equals(2L) && x.StockDirection == StockDirection.In);
            }

            return _defaultRefundDocumentType;
        }

        public IEnumerable<DocumentType> GetDocumentTypes()
        {
            if (_documentTypes == null)
            {
                _documentTypes = this.documentTypeRepository.All();
            }

            return _documentTypes;
        }
        #endregion

        #region PaymentType

        public IEnumerable<PaymentType> GetPaymentTypes()
        {
            return this.paymentTypeRepository.All();
        }

        public void SavePaymentType(PaymentType paymentType)
        {
            if (paymentType.Id == null)
            {
                this.paymentTypeRepository.Insert(paymentType);
            }
            else
            {
                this.paymentTypeRepository.Update(paymentType);
            }
        }

        /// <summary>
        /// A SQLite constraint error, such as one raised when other rows still use the payment
        /// type, becomes a DataViolationException. Other SQLite errors are thrown again.
        /// </summary>
        public void DeletePaymentType(PaymentType paymentType)
        {
            try
            {
                this.paymentTypeRepository.Delete(paymentType.Id);
            }
            catch (SQLiteException exception)
            {
                if (exception.ErrorCode == (int)SQLiteErrorCode.Constraint)
                {
                    throw new DataViolationException();
                }
                else
                {
                    throw exception;
                }
            }
        }
        #endregion

        public int GetLastDocumentId()
        {
            return this.documentRepository.GetLastDocumentId();
        }

        public object GetLastDocumentId(object documentTypeId, int year)
        {
            return this.documentRepository.GetLastDocumentId(documentTypeId, year);
        }

        public PaymentType GetPaymentTypeByShortcutKey(String shortcutKey)
        {
            return this.paymentTypeRepository.GetByShortcutKey(shortcutKey);
        }

        public DocumentCategory GetPurchaseDocumentCategory()
        {
            return this.PurchaseDocumentCategory;
        }

        public DocumentCategory GetInventoryCountDocumentCategory()
        {
            return this.InventoryCountDocumentCategory;
        }

        public int GetNumberOfInventoryCounts()
        {
            return this.documentRepository.GetNumberOfInventoryCounts();
        }

        public void SetPaidStatus(object id, PaidStatus status)
        {
            this.documentRepository.SetPaidStatus(id, status);
        }

        public int GetDefaultSalesDocumentCounter()
        {
            // The key is built from today's year, not a document's date, so this reads the default
            // sales type's counter for the current year only.
            return Convert.ToInt32(counterRepository.GetValue(GetCounterName(GetDefaultDocumentType(), DateTime.Today)));
        }

        public void SaveDefaultDocumentCounter(int counter)
        {
            // Overwrites today's-year counter for the default sales type. The next number
            // GetNextDocumentNumber proposes for that type is this value plus one.
            counterRepository.SetCounter(GetCounterName(GetDefaultDocumentType(), DateTime.Today), counter);
        }

        public IEnumerable<EntityDate> GetLastPurchaseDate(IEnumerable<object> productIds)
        {
            return this.documentRepository.GetLastPurchaseDate(productIds);
        }

        public bool IsTaxUsed(object taxId)
        {
            return this.documentRepository.TaxExistsInDocuments(taxId);
        }

        public IEnumerable<TaxAmount> GetDocumentTaxes(object id)
        {
            return this.documentRepository.GetDocumentTaxes(id);
        }
    }
}

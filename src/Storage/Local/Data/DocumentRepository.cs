/*
 * Stores and reads point-of-sale documents in a local SQLite file, together with their items, the
 * taxes on each item and their payments. The SQL is built once into static strings, and every
 * document read shares one column list and one join set, whose rows documentExtractor turns into
 * Document objects. Insert and Update open their own connection and transaction and write in a
 * fixed order: the header first to obtain its id, then the items with their taxes, then the
 * payments. The other members run a single statement through the base class helpers GetList, Get
 * and Execute. Item totals after the document discount, and non-fixed tax amounts, come from
 * TaxHandlerResolver, which is given the whole document and its item list.
 */
using Brinevex.Common;
using Brinevex.Common.Helpers;
using Brinevex.Common.Logging;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Repository for Document rows on top of DataRepository&lt;Document&gt;, which supplies
    /// DataFile and the GetList, Get and Execute helpers used below.
    /// </summary>
    public class DocumentRepository : DataRepository<Document>
    {
        /// <summary>
        /// Category ids are concatenated as literals into the SQL text below, so they have to match
        /// the Id values stored in the DocumentCategory table.
        /// </summary>
        const int DOCUMENT_CATEGORY_EXPENSES_ID = 1;
        /// <summary>
        /// Spliced into every shift-report query, so only documents whose type belongs to this
        /// category contribute to shift totals.
        /// </summary>
        const int DOCUMENT_CATEGORY_SALES_ID = 2;
        /// <summary>
        /// Used by GET_NUMBER_OF_INVENTORY_COUNTS to count documents whose type is in this
        /// category.
        /// </summary>
        const int DOCUMENT_CATEGORY_INVENTORY_ID = 3;

        /// <summary>
        /// One logger shared by all instances; Insert and Update use it to trace each stage and to
        /// log the exception before it is rethrown.
        /// </summary>
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Many selected columns share a bare name (D.Id, C.Id, DI.Id, Tax.Id, T2.Id and others),
        /// so the result can only be told apart by position. documentExtractor receives rows in
        /// exactly this order, and reordering or inserting a column shifts everything after it.
        /// Tax.* are the taxes stored for the item through DocumentItemTax, while T2.* are the
        /// product's own taxes through ProductTax.
        /// </summary>
        private static readonly string
            _COLUMNS = @"D.Id, 
                                                    D.Number, 
                                                    D.UserId, 
                                                    C.Id, 
                                                    C.Name, 
                                                    D.OrderNumber, 
                                                    D.Date, 
                                                    D.StockDate, 
                                                    D.Total, 
                                                    D.ReferenceDocumentNumber,
                                                    D.DateCreated, 
                                                    D.DateUpdated,

                                                    DI.Id, 
                                                    DI.Quantity, 
                                                    DI.ExpectedQuantity, 
                                                    DI.Discount, 
                                                    DI.PriceBeforeTax,        
                                                    DI.Price,
        
                                                    Tax.Id,
                                                    Tax.Code,
                                                    Tax.Name,
                                                    Tax.Rate,
                                                    Tax.IsFixed,
                                                    Tax.IsTaxOnTotal,

                                                    P.Id,
                                                    P.Name,
                                                    P.Code,
                                                    P.IsService,
                                                    P.IsPriceChangeAllowed,
                                                    P.IsUsingDefaultQuantity,
                                                    P.MeasurementUnit,
                                                    P.PLU,
                                                    PV.PaymentTypes,

                                                    C.TaxNumber, 
                                                    C.StreetName, 
                                                    C.PostalCode, 
                                                    C.City, 

                                                    DT.Id,
                                                    DT.Code,
                                                    DT.Name,
                                                    DT.StockDirection,
                                                    DT.EditorType, 
                                                    DT.PrintTemplate, 

                                                    W.Id, 
                                                    W.Name, 

                                                    U.FirstName, 
                                                    U.LastName, 

                                                    DC.Id, 
                                                    DC.Name, 

                                                    D.InternalNote, 
                                                    D.Note, 
                                                    D.DueDate, 
                                                    DI.DiscountType,
                                                    D.Discount,
                                                    D.DiscountType,
                                                    D.DiscountApplyRule,
                                                    D.PaidStatus, 
                                                    C.Code, 
                                                    C.PhoneNumber, 
                                                    C.Email,

                                                    DI.ProductCost,
                                                    P.Price,
                                                    P.IsTaxInclusivePrice,
                                                    DT.PriceType, 
                                                    DI.DiscountApplyRule, 
                                                    DC.LanguageKey, 
                                                    DT.LanguageKey, 
                                                    P.LastPurchasePrice,

                                                    C.AdditionalStreetName,
                                                    C.BuildingNumber,
                                                    C.PlotIdentification,
                                                    C.CitySubdivisionName,
                                                    C.CountrySubentity, 

                                                    CT.Id,
                                                    CT.Code,
                                                    CT.Name,

                                                    P.Markup,

                                                    T2.Id,
                                                    T2.Code,
                                                    T2.Name,
                                                    T2.Rate,
                                                    T2.IsFixed,
                                                    T2.IsTaxOnTotal ",
            _TABLES = @" Document AS D
                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                    INNER JOIN DocumentCategory DC ON DT.DocumentCategoryId = DC.Id
                                                    INNER JOIN Warehouse W ON W.Id = D.WarehouseId
                                                    INNER JOIN User U ON U.Id = D.UserId
                                                    LEFT JOIN Customer C ON D.CustomerId = C.Id
                                                    LEFT JOIN DocumentItem DI ON DI.DocumentId = D.Id
                                                    LEFT JOIN Product P ON P.Id = DI.ProductId
                                                    LEFT JOIN DocumentItemTax DIT ON DI.Id = DIT.DocumentItemId 
                                                    LEFT JOIN Tax ON Tax.Id = DIT.TaxId 
                                                    LEFT JOIN PaymentsView PV ON PV.DocumentId = D.Id 
                                                    LEFT JOIN Country CT ON C.CountryId = CT.Id 
                                                    LEFT JOIN ProductTax PT ON P.Id = PT.ProductId
                                                    LEFT JOIN Tax T2 ON T2.Id = PT.TaxId ";


        /// <summary>
        /// The inner joins mean a document is returned only when its type, category, warehouse and
        /// user rows all exist. The left joins keep documents that have no customer or items, but
        /// they repeat the document for each item × stored item tax × product tax. For example, 2
        /// items, each with 2 item taxes and 2 product taxes, give 2×2×2 = 8 rows for one document,
        /// and the extractor receives all of them.
        /// </summary>
        private static readonly string
            _SELECT_COLUMNS = "SELECT " + _COLUMNS + " FROM " + _TABLES;

        /// <summary>
        /// INSERT_DOCUMENT binds :DateCreated to both DateCreated and DateUpdated, so a new row
        /// starts with equal timestamps. UPDATE_DOCUMENT never writes Number, UserId, OrderNumber,
        /// DocumentTypeId or WarehouseId. In SEARCH_DOCUMENTS each filter is skipped when its
        /// parameter is NULL, except PaidStatus, where 0 means any status. The date range applies
        /// only when :Start is non-null and then also compares against :End, so a search with Start
        /// set and End null matches nothing. The product filter keeps documents having at least one
        /// item with that product.
        /// </summary>
        private static readonly string INSERT_DOCUMENT = "INSERT INTO Document (Number, UserId, CustomerId, ReferenceDocumentNumber, OrderNumber, Date, DueDate, StockDate, Total, InternalNote, Note, DateCreated, DateUpdated, DocumentTypeId, WarehouseId, Discount, DiscountType, DiscountApplyRule, PaidStatus) VALUES (:Number, :UserId, :CustomerId, :ReferenceDocumentNumber, :OrderNumber, :Date, :DueDate, :StockDate, :Total, :InternalNote, :Note, :DateCreated, :DateCreated, :DocumentTypeId, :WarehouseId, :Discount, :DiscountType, :DiscountApplyRule, :PaidStatus)",

            UPDATE_DOCUMENT = "UPDATE Document SET Date=:Date, DueDate=:DueDate, StockDate=:StockDate, CustomerId=:CustomerId, ReferenceDocumentNumber=:ReferenceDocumentNumber, Discount=:Discount, DiscountType=:DiscountType, DiscountApplyRule=:DiscountApplyRule, Total=:Total, Note=:Note, InternalNote=:InternalNote, PaidStatus=:PaidStatus, DateUpdated=:DateUpdated WHERE Id=:Id",
             INSERT_DOCUMENT_ITEM = "INSERT INTO DocumentItem (DocumentId, ProductId, Quantity, ExpectedQuantity, Discount, DiscountType, DiscountApplyRule, PriceBeforeTax, PriceBeforeTaxAfterDiscount, Price, PriceAfterDiscount, Total, ProductCost, TotalAfterDocumentDiscount) VALUES (:DocumentId, :ProductId, :Quantity, :ExpectedQuantity, :Discount, :DiscountType, :DiscountApplyRule, :PriceBeforeTax, :PriceBeforeTaxAfterDiscount, :Price, :PriceAfterDiscount, :Total, :ProductCost, :TotalAfterDocumentDiscount)",
            UPDATE_DOCUMENT_ITEM = @"UPDATE DocumentItem SET Quantity=:Quantity, ExpectedQuantity=:ExpectedQuantity, PriceBeforeTax=:PriceBeforeTax, PriceBeforeTaxAfterDiscount=:PriceBeforeTaxAfterDiscount, Discount=:Discount, DiscountType=:DiscountType, DiscountApplyRule=:DiscountApplyRule, Price=:Price, PriceAfterDiscount=:PriceAfterDiscount, Total=:Total, TotalAfterDocumentDiscount=:TotalAfterDocumentDiscount WHERE Id=:Id",
            INSERT_DOCUMENT_ITEM_TAX = "INSERT INTO DocumentItemTax (DocumentItemId, TaxId, Amount) VALUES (:Id, :TaxId, :Amount)",
            DELETE_DOCUMENT_ITEM_TAXES = "DELETE FROM DocumentItemTax WHERE DocumentItemId=:id",
            INSERT_PAYMENT = "INSERT INTO Payment (DocumentId, PaymentTypeId, Amount, Date, UserId, DateCreated) VALUES (:DocumentId, :PaymentTypeId, :Amount, :Date, :UserId, :DateCreated)",
            UPDATE_PAYMENT = "UPDATE Payment SET PaymentTypeId=:PaymentTypeId, Amount=:Amount, Date=:Date WHERE Id=:Id",
            DELETE_PAYMENT = "DELETE FROM Payment WHERE Id=:Id",
            SELECT_PAYMENTS_BY_DOCUMENT_ID = "SELECT P.Id, PT.Id, PT.Name, PT.MarkAsPaid, P.Amount, P.Date, PT.OpenCashDrawer FROM Payment P INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId WHERE P.DocumentId = :DocumentId",
            SEARCH_DOCUMENTS = _SELECT_COLUMNS + @"  WHERE (:CustomerId IS NULL OR D.CustomerId=:CustomerId) 
                AND (:DocumentNumber IS NULL OR D.Number=:DocumentNumber) 
                AND (:ReferenceDocumentNumber IS NULL OR D.ReferenceDocumentNumber=:ReferenceDocumentNumber) 
                AND (:DocumentTypeId IS NULL OR D.DocumentTypeId=:DocumentTypeId) 
                AND (:DocumentCategoryId IS NULL OR DC.Id=:DocumentCategoryId) 
                AND (:UserId IS NULL OR D.UserId=:UserId) 
                AND (:PaidStatus = 0 OR D.PaidStatus=:PaidStatus) 
                AND (:Start IS NULL OR (D.Date >= :Start AND D.Date <= :End))
                AND (:ProductId IS NULL OR D.Id IN (SELECT DocumentId FROM DocumentItem WHERE ProductId=:ProductId)) ORDER BY D.Date, D.StockDate",
            GET_DOCUMENT_BY_ID = _SELECT_COLUMNS + " WHERE D.Id=:Id",
            SET_CUSTOMER = "UPDATE Document SET CustomerId=:CustomerId WHERE Id=:Id";

        /// <summary>
        /// Each shift row is a user and a payment type with the summed payment amount. Payments on
        /// documents whose type has StockDirection 1 are subtracted: a 30 sale and a 10 payment of
        /// StockDirection 1 with the same type give 20. Only sales-category types with a non-zero
        /// stock direction count. The per-user and all-users variants include only documents not
        /// yet clocked out, while the by-date variant ignores clock-out and needs an exact D.Date
        /// match. GET_LAST_DOCUMENT_ID reads SQLite's AUTOINCREMENT counter, which keeps the
        /// highest id ever handed out even after deletes.
        /// </summary>
        private static readonly string SELECT_SHIFT_REPORTS_COLUMNS = $@"SELECT  U.Id, 
                                                                                U.FirstName, 
                                                                                U.LastName, 
                                                                                PT.Id, 
                                                                                PT.Name, 
                                                                                SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END) 
                                                                        FROM    User U 
                                                                                INNER JOIN Document D ON D.UserId = U.Id
                                                                                INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                INNER JOIN Payment P ON P.DocumentId = D.Id
                                                                                INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId",
            _GROUP_BY_SHIFT_REPORTS = " GROUP   BY U.Id, U.FirstName, U.LastName, PT.Name ",
            _ORDER_BY_PAYMENT_TYPE_NAME = " ORDER   BY U.Id, PT.Name ",
            SELECT_SHIFT_REPORT_BY_USER_ID = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0" + " AND D.IsClockedOut = 0" + " AND D.UserId=:UserId" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE_NAME,
            SELECT_SHIFT_REPORTS = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0" + " AND D.IsClockedOut = 0" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE_NAME,
            UPDATE_PAID_STATUS = "UPDATE Document SET PaidStatus=:Status, DateUpdated=:DateUpdated WHERE Id=:Id",
            TAX_EXISTS_IN_DOCUMENTS = "SELECT EXISTS(SELECT 1 FROM DocumentItemTax WHERE TaxId=:TaxId LIMIT 1)",
            SELECT_LAST_PURCHASE_DATES = $"SELECT DI.ProductId AS Id, MAX(D.Date) AS Date FROM Document D INNER JOIN DocumentItem DI ON D.Id = DI.DocumentId WHERE D.DocumentTypeId = 1 AND DI.ProductId IN (:Ids) GROUP BY DI.ProductId",
            SELECT_SHIFT_REPORTS_BY_DATE = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0 AND D.Date=:Date" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE_NAME,
            CLOCK_OUT_USERS = "UPDATE Document SET IsClockedOut=1 WHERE IsClockedOut=0 AND UserId IN (:Ids)",
            SELECT_DOCUMENT_ITEM_IDS_BY_DOCUMENT_ID = "SELECT Id FROM DocumentItem WHERE DocumentId = :DocumentId",
            DELETE_DOCUMENT_ITEM = "DELETE FROM DocumentItem WHERE Id = :Id",
            GET_LAST_DOCUMENT_ID = "SELECT seq FROM sqlite_sequence WHERE name='Document'",
            GET_LAST_DOCUMENT_ID_BY_DOCUMENT_TYPE = "SELECT MAX(Id) FROM Document WHERE DocumentTypeId=:DocumentTypeId AND STRFTIME('%Y', Date) = :Year",
            GET_NUMBER_OF_INVENTORY_COUNTS = "SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId=" + DOCUMENT_CATEGORY_INVENTORY_ID,
            GET_DOCUMENT_TAX_AMOUNTS = "SELECT T.Id, T.Code, T.Name, T.Rate, T.IsFixed, T.IsTaxOnTotal, SUM(DIT.Amount) FROM DocumentItem DI INNER JOIN DocumentItemTax DIT ON DIT.DocumentItemId = DI.Id INNER JOIN Tax T ON T.Id = DIT.TaxId WHERE DI.DocumentId=:Id GROUP BY T.Id",
            CLOSE_OPEN_PAYMENTS = "UPDATE Payment SET ZReportId = :Id WHERE ZReportId IS NULL";

        /// <summary>
        /// MIN and MAX over no rows yield NULL, so these return null past the first or last
        /// document. Ids are compared across all document types.
        /// </summary>
        private static readonly string
            SELECT_NEXT_DOCUMENT_ID = "SELECT MIN(Id) FROM Document WHERE Id > :Id",
            SELECT_PREVIOUS_DOCUMENT_ID = "SELECT MAX(Id) FROM Document WHERE Id < :Id";

        /// <summary>
        /// A single instance of each mapper is reused for every query of every repository instance.
        /// documentExtractor reads the _SELECT_COLUMNS layout.
        /// </summary>
        private static readonly RowMappers.DocumentExtractor documentExtractor = new RowMappers.DocumentExtractor();
        /// <summary>
        /// Reads the grouped rows produced by the SELECT_SHIFT_REPORT* queries: user id and names,
        /// payment type id and name, then the summed amount.
        /// </summary>
        private static readonly RowMappers.ShiftReportDataExtractor shiftReportExtractor = new RowMappers.ShiftReportDataExtractor();
        private static readonly RowMappers.PaymentRowMapper paymentRowMapper = new RowMappers.PaymentRowMapper();
        private static readonly RowMappers.EntityDateRowMapper entityDateRowMapper = new RowMappers.EntityDateRowMapper();
        private static readonly RowMappers.TaxAmountRowMapper taxAmountRowMapper = new RowMappers.TaxAmountRowMapper();

        /// <summary>
        /// Needs document.Id to be set already, because the item row references it. It must run
        /// inside the caller's open connection so it joins the caller's transaction.
        /// </summary>
        private static void InsertDocumentItem(Document document, Connector connector, SQLiteConnection connection, DocumentItem item)
        {
            // ProductCost is copied from the product at insert time, and UPDATE_DOCUMENT_ITEM
            // never rewrites it, so it stays as first saved.
            SQLiteQueryParameter[] parameters = new []{
                new SQLiteQueryParameter("DocumentId", document.Id),
                new SQLiteQueryParameter("ProductId", item.Product.Id),
                new SQLiteQueryParameter("Quantity", item.Quantity),
                new SQLiteQueryParameter("ExpectedQuantity", item.ExpectedQuantity),
                new SQLiteQueryParameter("PriceBeforeTax", item.PriceBeforeTax),
                new SQLiteQueryParameter("Discount", item.Discount.Value),
                new SQLiteQueryParameter("DiscountType", item.Discount.DiscountType),
                new SQLiteQueryParameter("DiscountApplyRule", item.Discount.DiscountApplyRule),
                new SQLiteQueryParameter("Price", item.Price),
                new SQLiteQueryParameter("PriceBeforeTaxAfterDiscount", item.PriceBeforeTaxWithDiscount),
                new SQLiteQueryParameter("PriceAfterDiscount", item.PriceWithDiscount),
                new SQLiteQueryParameter("Total", item.Total),
                new SQLiteQueryParameter("ProductCost", item.Product.Cost),
                new SQLiteQueryParameter("TotalAfterDocumentDiscount", TaxHandlerResolver.GetInstance().GetItemTotalAfterCartDiscount(document, document.Items, item)),
            };

            // TotalAfterDocumentDiscount, in the array above, is computed from the whole document
            // and all its items, so the document's items and discount must be final before saving.
            long insertedDocumentitemId;
            connector.Execute(INSERT_DOCUMENT_ITEM, parameters, connection, out insertedDocumentitemId);

            // The id is assigned only for a positive result. Otherwise item.Id keeps its previous
            // value, and the tax rows below are written with that value.
            if (insertedDocumentitemId > 0)
                item.Id = insertedDocumentitemId;

            // Tax rows reference item.Id, so they can only be written after the item row exists.
            InsertDocumentItemTaxes(document, item, connector, connection);
        }

        /// <summary>
        /// Writes one DocumentItemTax row per tax on the item. An item with no taxes writes
        /// nothing.
        /// </summary>
        private static void InsertDocumentItemTaxes(Document document, DocumentItem item, Connector connector, SQLiteConnection connection)
        {
            if (item.Taxes.Any())
            {
                foreach (Tax tax in item.Taxes)
                {
                    // A fixed tax is its rate times the quantity, for example rate 0.5 and
                    // quantity 4 give 2. Any other tax is computed by TaxHandlerResolver from the
                    // document, its items and this item.
                    var taxAmount = tax.IsFixed ? tax.Rate * item.Quantity : TaxHandlerResolver.GetInstance().GetTaxAmount(document, document.Items, item, tax);

                    connector.Execute(INSERT_DOCUMENT_ITEM_TAX, new[] {
                        new SQLiteQueryParameter("Id", item.Id),
                        new SQLiteQueryParameter("TaxId", tax.Id),
                        new SQLiteQueryParameter("Amount", taxAmount),
                    }, connection);
                }
            }
        }

        /// <summary>
        /// Records the document's user on the payment, not a user held by the payment itself. Needs
        /// document.Id to be set already.
        /// </summary>
        private static void InsertPayment(Document document, Connector connector, SQLiteConnection connection, Payment payment)
        {
            long insertedId = 0;

            SQLiteQueryParameter[] parameters = new []{
                    new SQLiteQueryParameter("DocumentId", document.Id),
                    new SQLiteQueryParameter("PaymentTypeId", payment.PaymentType.Id),
                    new SQLiteQueryParameter("Amount", payment.Amount),
                    new SQLiteQueryParameter("Date", payment.Date),
                    new SQLiteQueryParameter("UserId", document.User.Id),
                    new SQLiteQueryParameter("DateCreated", payment.DateCreated),
                };

            connector.Execute(INSERT_PAYMENT, parameters, connection, out insertedId);

            // Unlike items, payment.Id is overwritten with whatever id the insert returned.
            payment.Id = insertedId;
        }

        /// <summary>
        /// Returns every document with no filter and does not call GetPayments, so the Payments
        /// collections are not filled in as they are by GetById.
        /// </summary>
        public override IEnumerable<Document> All()
        {
            return GetList(_SELECT_COLUMNS, documentExtractor);
        }

        /// <summary>
        /// Saves a new document, its items with taxes and its payments atomically. It returns true
        /// when the header insert produced a positive id, and any failure rolls everything back and
        /// rethrows.
        /// </summary>
        public override bool Insert(Document document)
        {
            using (Connector connector = new Connector(this.DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                // The connection must be open before BeginTransaction, and every Execute below
                // passes this connection so that all statements share the transaction.
                connection.Open();
                using (System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    logger.Debug("Creating document " + document.Number);
                    try
                    {
                        SQLiteQueryParameter[] parameters = new SQLiteQueryParameter[]
                        {
                            new SQLiteQueryParameter("Number",  document.Number),
                            new SQLiteQueryParameter("UserId", document.User.Id),
                            new SQLiteQueryParameter("CustomerId", document.Customer?.Id),
                            new SQLiteQueryParameter("ReferenceDocumentNumber", document.ReferenceDocumentNumber),
                            new SQLiteQueryParameter("OrderNumber", document.OrderNumber),
                            new SQLiteQueryParameter("Date", document.Date),
                            new SQLiteQueryParameter("DueDate", document.DueDate),
                            new SQLiteQueryParameter("StockDate", document.StockDate),
                            new SQLiteQueryParameter("Total", document.Total),
                            new SQLiteQueryParameter("DateCreated", document.DateCreated),
                            new SQLiteQueryParameter("DocumentTypeId", document.DocumentType.Id),
                            new SQLiteQueryParameter("WarehouseId", document.Warehouse.Id),
                            new SQLiteQueryParameter("InternalNote", document.InternalNote),
                            new SQLiteQueryParameter("Note", document.Note),
                            new SQLiteQueryParameter("Discount", document.Discount.Value),
                            new SQLiteQueryParameter("DiscountType", document.Discount.DiscountType),
                            new SQLiteQueryParameter("DiscountApplyRule", document.Discount.DiscountApplyRule),
                            new SQLiteQueryParameter("PaidStatus", document.PaidStatus)
                        };

                        long insertedDocumentId = 0;
                        connector.Execute(INSERT_DOCUMENT, parameters, connection, out insertedDocumentId);
                        // The new id is written back before the items are inserted, because
                        // InsertDocumentItem and InsertPayment bind document.Id.
                        document.Id = insertedDocumentId;

                        logger.Debug($"Document created successfully. Document id: {document.Id}. Inserting document items.");

                        // Every item is inserted before any payment. Each item's after-discount
                        // total and tax amounts are computed over the full document.Items list,
                        // not only the items already saved.
                        foreach (var item in document.Items)
                        {
                            InsertDocumentItem(document, connector, connection, item);
                        }

                        logger.Debug($"Document items inserted successfully. Inserting document payments");

                        foreach (var payment in document.Payments)
                        {
                            InsertPayment(document, connector, connection, payment);
                        }

                        logger.Debug($"Document created successfully. Committing transaction.");

                        transaction.Commit();

                        // Reached only after a successful commit.
                        return insertedDocumentId > 0;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);

                        // The rollback is guarded so that a rollback failure is only logged, and
                        // the bare throw below still rethrows the original exception with its
                        // stack trace.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", ex2);
                        }
                        
                        // Re-throw
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the header, items (with their taxes) and payments in one transaction. Items and
        /// payments without an Id are inserted; stored ones missing from the document are deleted.
        /// </summary>
        public override void Update(Document document)
        {
            // Both id lists are read through separate base-class calls before the transaction
            // starts, so they are a snapshot of what was stored beforehand. Ids are converted to
            // long so they compare with Convert.ToInt64 of the in-memory ids.
            var itemIds = GetList<long>(SELECT_DOCUMENT_ITEM_IDS_BY_DOCUMENT_ID, SQLiteQueryParameter.Single("DocumentId", document.Id)).ToList();
            var paymentIds = GetPayments(document.Id).Select(x => Convert.ToInt64(x.Id)).ToList();

            using (Connector connector = new Connector(this.DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                connection.Open();
                using (System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // DateUpdated is set to the local current time. Type, number, user,
                        // warehouse and order number are left as inserted.
                        connector.Execute(UPDATE_DOCUMENT, new[]
                        {
                            new SQLiteQueryParameter("Id", document.Id),
                            new SQLiteQueryParameter("Date", document.Date),
                            new SQLiteQueryParameter("DueDate", document.DueDate),
                            new SQLiteQueryParameter("StockDate", document.StockDate),
                            new SQLiteQueryParameter("CustomerId", document.Customer?.Id),
                            new SQLiteQueryParameter("ReferenceDocumentNumber", document.ReferenceDocumentNumber),
                            new SQLiteQueryParameter("Discount", document.Discount.Value),
                            new SQLiteQueryParameter("DiscountType", document.Discount.DiscountType),
                            new SQLiteQueryParameter("DiscountApplyRule", document.Discount.DiscountApplyRule),
                            new SQLiteQueryParameter("Total", document.Total),
                            new SQLiteQueryParameter("Note", document.Note),
                            new SQLiteQueryParameter("InternalNote", document.InternalNote),
                            new SQLiteQueryParameter("PaidStatus", document.PaidStatus),
                            new SQLiteQueryParameter("DateUpdated", DateTime.Now)
                        }, connection);

                        // Deletes stored items that no longer appear in the document, removing
                        // their tax rows first. Example: stored ids {5, 6, 7} against in-memory
                        // ids {5, 7, null} delete 6, update 5 and 7, and insert the null one.
                        foreach (var id in itemIds.Where(id => !document.Items.Any(x => x.Id != null && Convert.ToInt64(x.Id) == id)))
                        {
                            connector.Execute(DELETE_DOCUMENT_ITEM_TAXES, SQLiteQueryParameter.Single("id", id), connection);
                            connector.Execute(DELETE_DOCUMENT_ITEM, SQLiteQueryParameter.Single("Id", id), connection);
                        }

                        foreach (var item in document.Items)
                        {
                            // An item without an id is new; InsertDocumentItem assigns its id and
                            // writes its taxes.
                            if (item.Id == null)
                            {
                                InsertDocumentItem(document, connector, connection, item);
                                continue;
                            }

                            // ProductId and ProductCost are not part of the update, so an existing
                            // item keeps its product and cost.
                            connector.Execute(UPDATE_DOCUMENT_ITEM, new[] {
                                new SQLiteQueryParameter("Id", item.Id),
                                new SQLiteQueryParameter("Quantity", item.Quantity),
                                new SQLiteQueryParameter("ExpectedQuantity", item.ExpectedQuantity),
                                new SQLiteQueryParameter("PriceBeforeTax", item.PriceBeforeTax),
                                new SQLiteQueryParameter("PriceBeforeTaxAfterDiscount", item.PriceBeforeTaxWithDiscount),
                                new SQLiteQueryParameter("Discount", item.Discount.Value),
                                new SQLiteQueryParameter("DiscountType", item.Discount.DiscountType),
                                new SQLiteQueryParameter("DiscountApplyRule", item.Discount.DiscountApplyRule),
                                new SQLiteQueryParameter("Price", item.Price),
                                new SQLiteQueryParameter("PriceAfterDiscount", item.PriceWithDiscount),
                                new SQLiteQueryParameter("Total", item.Total),
                                new SQLiteQueryParameter("TotalAfterDocumentDiscount", TaxHandlerResolver.GetInstance().GetItemTotalAfterCartDiscount(document, document.Items, item)),
                            }, connection);

                            // Taxes are recomputed from the updated document.
                            connector.Execute(DELETE_DOCUMENT_ITEM_TAXES, SQLiteQueryParameter.Single("id", item.Id), connection);
                            // InsertDocumentItemTaxes writes a row for each tax now on the item,
                            // so a tax removed from the item has no row after the delete above.
                            InsertDocumentItemTaxes(document, item, connector, connection);
                        }

                        // Same pattern for payments: stored payments missing from
                        // document.Payments are deleted before new ones are inserted.
                        foreach (var id in paymentIds.Where(id => !document.Payments.Any(x => x.Id != null && Convert.ToInt64(x.Id) == id)))
                        {
                            connector.Execute(DELETE_PAYMENT, SQLiteQueryParameter.Single("Id", id), connection);
                        }

                        foreach (var payment in document.Payments)
                        {
                            if (payment.Id == null)
                            {
                                InsertPayment(document, connector, connection, payment);
                                continue;
                            }

                            // Only type, amount and date change; the stored UserId and DateCreated
                            // remain as inserted.
                            connector.Execute(UPDATE_PAYMENT, new[] {
                                new SQLiteQueryParameter("Id", payment.Id),
                                new SQLiteQueryParameter("PaymentTypeId", payment.PaymentType.Id),
                                new SQLiteQueryParameter("Amount", payment.Amount),
                                new SQLiteQueryParameter("Date", payment.Date),
                            }, connection);
                        }

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        // Unlike Insert, the rollback is not guarded, so an exception thrown by
                        // Rollback escapes in place of the original one.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Changes only the stored CustomerId; DateUpdated and the in-memory document are
        /// untouched. customer must not be null, since its Id is read directly.
        /// </summary>
        public void SetCustomer(Document document, Customer customer)
        {
            Execute(SET_CUSTOMER,
                    new SQLiteQueryParameter("Id", document.Id),
                    new SQLiteQueryParameter("CustomerId", customer.Id));
        }

        /// <summary>
        /// Absent criteria become NULL through the null-conditional ids, so the matching SQL filter
        /// is skipped. Number fields go through StringHelper.TrimToNull before binding. PaidStatus
        /// is bound as its int value, where 0 disables that filter. Results are ordered by Date,
        /// then StockDate.
        /// </summary>
        public IEnumerable<Document> Search(DocumentSearchParameters search)
        {
            return GetList(SEARCH_DOCUMENTS,
                new[]
                {
                    new SQLiteQueryParameter("UserId", search.User?.Id),
                    new SQLiteQueryParameter("Start", search.Start),
                    new SQLiteQueryParameter("End", search.End),
                    new SQLiteQueryParameter("CustomerId", search.Customer?.Id),
                    new SQLiteQueryParameter("ProductId", search.Product?.Id),
                    new SQLiteQueryParameter("DocumentTypeId", search.DocumentType?.Id),
                    new SQLiteQueryParameter("DocumentCategoryId", search.DocumentCategory?.Id),
                    new SQLiteQueryParameter("DocumentNumber", StringHelper.TrimToNull(search.DocumentNumber)),
                    new SQLiteQueryParameter("ReferenceDocumentNumber", StringHelper.TrimToNull(search.ReferenceDocumentNumber)),
                    new SQLiteQueryParameter("PaidStatus", (int)search.PaidStatus)
                },
            documentExtractor);
        }

        /// <summary>
        /// Returns the first report built from the user's grouped rows, or null when the user has
        /// no counted payments on documents that are not yet clocked out.
        /// </summary>
        public ShiftReport GetShiftReport(object userId)
        {
            return GetList(SELECT_SHIFT_REPORT_BY_USER_ID, SQLiteQueryParameter.Single("UserId", userId), shiftReportExtractor).FirstOrDefault();
        }

        /// <summary>
        /// Reports for all users whose sales documents are not yet clocked out.
        /// </summary>
        public IEnumerable<ShiftReport> GetShiftReports()
        {
            return GetList(SELECT_SHIFT_REPORTS, shiftReportExtractor);
        }

        /// <summary>
        /// Uses exact equality on D.Date, so stored dates must match the passed DateTime value
        /// exactly, and clocked-out documents are included.
        /// </summary>
        public IEnumerable<ShiftReport> GetShiftReports(DateTime date)
        {
            return GetList(SELECT_SHIFT_REPORTS_BY_DATE, SQLiteQueryParameter.Single("Date", date), shiftReportExtractor);
        }

        /// <summary>
        /// Flags every not-yet-clocked-out document of the given users, which removes those
        /// documents from the per-user and all-users shift reports.
        /// </summary>
        public void ClockOut(IEnumerable<object> usersIds)
        {
            Execute(CLOCK_OUT_USERS, SQLiteQueryParameter.Single("Ids", usersIds));
        }

        /// <summary>
        /// Payments are loaded by a second query on its own, outside any transaction, and only when
        /// the document was found. An unknown id returns null.
        /// </summary>
        public override Document GetById(object id)
        {
            var document = GetList(GET_DOCUMENT_BY_ID, SQLiteQueryParameter.Single("Id", id), documentExtractor).FirstOrDefault();

            if (document != null)
            {
                document.Payments = GetPayments(id).ToList();
            }

            return document;
        }

        /// <summary>
        /// Materialised with ToList, so the result is a fixed list rather than a deferred query.
        /// </summary>
        public IEnumerable<Payment> GetPayments(object documentId)
        {
            return GetList<Payment>(SELECT_PAYMENTS_BY_DOCUMENT_ID, SQLiteQueryParameter.Single("DocumentId", documentId), paymentRowMapper).ToList();
        }

        /// <summary>
        /// Returns the last AUTOINCREMENT value recorded for Document, narrowed to int.
        /// </summary>
        public int GetLastDocumentId()
        {
            return Convert.ToInt32(Get<long>(GET_LAST_DOCUMENT_ID));
        }

        /// <summary>
        /// The year is passed as text because STRFTIME('%Y', ...) returns a string, so 2023 must be
        /// bound as "2023" to match. Returns the raw scalar, which is null when no document of that
        /// type exists in that year.
        /// </summary>
        internal object GetLastDocumentId(object documentTypeId, int year)
        {
            return Get<object>(GET_LAST_DOCUMENT_ID_BY_DOCUMENT_TYPE, new[]
            {
                new SQLiteQueryParameter("DocumentTypeId", documentTypeId),
                new SQLiteQueryParameter("Year", year.ToString())
            });
        }

        /// <summary>
        /// The lowest document id above the given one, or null when there is none.
        /// </summary>
        public object GetNextDocumentId(object id)
        {
            return Get<object>(SELECT_NEXT_DOCUMENT_ID, SQLiteQueryParameter.Single("Id", id));
        }

        /// <summary>
        /// The highest document id below the given one, or null when there is none.
        /// </summary>
        public object GetPreviousDocumentId(object id)
        {
            return Get<object>(SELECT_PREVIOUS_DOCUMENT_ID, SQLiteQueryParameter.Single("Id", id));
        }

        /// <summary>
        /// Counts documents of every type in the inventory category, returned as int.
        /// </summary>
        public int GetNumberOfInventoryCounts()
        {
            return Convert.ToInt32(Get<object>(GET_NUMBER_OF_INVENTORY_COUNTS));
        }

        /// <summary>
        /// Also sets DateUpdated to the local current time, so paid-status changes count as
        /// updates.
        /// </summary>
        public void SetPaidStatus(object documentId, PaidStatus status)
        {
            Execute(UPDATE_PAID_STATUS, new []
            {
                new SQLiteQueryParameter("Id", documentId),
                new SQLiteQueryParameter("Status", (int)status),
                new SQLiteQueryParameter("DateUpdated", DateTime.Now)
            });
        }

        /// <summary>
        /// For each given product, returns the latest Date among documents whose type id is 1.
        /// Products with no such document are absent from the result rather than returned with an
        /// empty date.
        /// </summary>
        public IEnumerable<EntityDate> GetLastPurchaseDate(IEnumerable<object> productIds)
        {
            return GetList<EntityDate>(SELECT_LAST_PURCHASE_DATES, SQLiteQueryParameter.Single("Ids", productIds), entityDateRowMapper);
        }

        /// <summary>
        /// EXISTS yields 0 or 1, so the result is true as soon as any stored item tax uses this
        /// tax.
        /// </summary>
        public bool TaxExistsInDocuments(object taxId)
        {
            return Get<long>(TAX_EXISTS_IN_DOCUMENTS, SQLiteQueryParameter.Single("TaxId", taxId)) > 0;
        }

        /// <summary>
        /// Sums the stored DocumentItemTax amounts over all of the document's items, giving one row
        /// per tax id. The values are those written at save time, not recomputed.
        /// </summary>
        public IEnumerable<TaxAmount> GetDocumentTaxes(object id)
        {
            return GetList(GET_DOCUMENT_TAX_AMOUNTS, SQLiteQueryParameter.Single("Id", id), taxAmountRowMapper);
        }

        /// <summary>
        /// Stamps every payment that has no ZReportId yet, across all documents and users, with
        /// this report's id, so report.Id must already be assigned.
        /// </summary>
        internal void CloseOpenPayments(ZReport report)
        {
            Execute(CLOSE_OPEN_PAYMENTS, SQLiteQueryParameter.Single("Id", report.Id));
        }
    }
}

/*
 * Stores and reads sales, expense and inventory documents in SQL Server, together with their
 * items, per-item tax amounts and payments, and builds shift and tax summaries from them. Insert
 * and Update each open their own connection and transaction. They write the document row first so
 * its generated id can key the item rows, then items with their taxes, then payments, and roll
 * everything back if any step throws. Most reads go through one wide joined SELECT whose rows are
 * handed to a shared static extractor that builds Document objects, while payments come from a
 * separate query. The remaining methods each run a single statement for shift totals, clock-out
 * flags, Z report links, paid status or id lookups.
 */
using Brinevex.Common.Helpers;
using Brinevex.Common.Logging;
using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Calls to the inherited GetList, Get and Execute helpers pass no transaction. Only Insert and
    /// Update group several statements into one transaction.
    /// </summary>
    public class DocumentRepository : EntityRepository<Document>
    {
        /// <summary>
        /// Used only by Insert and Update, to trace each write step and to log failures before
        /// rethrowing.
        /// </summary>
        static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every repository instance shares it. All, Search and GetById read their rows
        /// through it.
        /// </summary>
        static readonly DocumentExtractor documentExtractor = new DocumentExtractor();
        /// <summary>
        /// Turns the grouped rows of the three shift report queries into ShiftReport objects.
        /// </summary>
        static readonly ShiftReportDataExtractor shiftReportExtractor = new ShiftReportDataExtractor();
        /// <summary>
        /// Reads the rows of SELECT_PAYMENTS_BY_DOCUMENT_ID for GetPayments.
        /// </summary>
        static readonly PaymentRowMapper paymentRowMapper = new PaymentRowMapper();
        /// <summary>
        /// Reads the product id and date pairs of SELECT_LAST_PURCHASE_DATES.
        /// </summary>
        static readonly EntityDateRowMapper entityDateRowMapper = new EntityDateRowMapper();
        /// <summary>
        /// Reads the per-tax totals of GET_DOCUMENT_TAX_AMOUNTS.
        /// </summary>
        static readonly TaxAmountRowMapper taxAmountRowMapper = new TaxAmountRowMapper();

        /// <summary>
        /// None of these columns is aliased, and many share a name such as Id, Name or Code. Their
        /// order is therefore what tells DocumentExtractor which is which, so add or move a column
        /// only together with a matching change in the extractor.
        /// </summary>
        private static readonly string _COLUMNS = "D.Id, \r\n                                                    D.Number, \r\n                                                    D.UserId, \r\n                                                    C.Id, \r\n                                                    C.Name, \r\n                                                    D.OrderNumber, \r\n                                                    D.Date, \r\n                                                    D.StockDate, \r\n                                                    D.Total, \r\n                                                    D.ReferenceDocumentNumber,\r\n                                                    D.DateCreated, \r\n                                                    D.DateUpdated,\r\n\r\n                                                    DI.Id, \r\n                                                    DI.Quantity, \r\n                                                    DI.ExpectedQuantity, \r\n                                                    DI.Discount, \r\n                                                    DI.PriceBeforeTax,        \r\n                                                    DI.Price,\r\n        \r\n                                                    Tax.Id,\r\n                                                    Tax.Code,\r\n                                                    Tax.Name,\r\n                                                    Tax.Rate,\r\n                                                    Tax.IsFixed,\r\n                                                    Tax.IsTaxOnTotal,\r\n\r\n                                                    P.Id,\r\n                                                    P.Name,\r\n                                                    P.Code,\r\n                                                    P.IsService,\r\n                                                    P.IsPriceChangeAllowed,\r\n                                                    P.IsUsingDefaultQuantity,\r\n                                                    P.MeasurementUnit,\r\n                                                    P.PLU,\r\n                                                    dbo.DocumentPaymentTypes(D.Id),\r\n\r\n                                                    C.TaxNumber, \r\n                                                    C.StreetName, \r\n                                                    C.PostalCode, \r\n                                                    C.City, \r\n\r\n                                                    DT.Id,\r\n                                                    DT.Code,\r\n                                                    DT.Name,\r\n                                                    DT.StockDirection,\r\n                                                    DT.EditorType, \r\n                                                    DT.PrintTemplate, \r\n\r\n                                                    W.Id, \r\n                                                    W.Name, \r\n\r\n                                                    U.FirstName, \r\n                                                    U.LastName, \r\n\r\n                                                    DC.Id, \r\n                                                    DC.Name, \r\n\r\n                                                    D.InternalNote, \r\n                                                    D.Note, \r\n                                                    D.DueDate, \r\n                                                    DI.DiscountType,\r\n                                                    D.Discount,\r\n                                                    D.DiscountType,\r\n                                                    D.PaidStatus, \r\n                                                    C.Code, \r\n                                                    C.PhoneNumber, \r\n                                                    C.Email,\r\n\r\n                                                    DI.ProductCost,\r\n                                                    P.Price,\r\n                                                    P.IsTaxInclusivePrice,\r\n\r\n                                                    CR.Id,\r\n                                                    CR.Name,\r\n\r\n                                                    DT.PriceType, \r\n                                                    D.DiscountApplyRule,\r\n                                                    DI.DiscountApplyRule, \r\n                                                    DC.LanguageKey, \r\n                                                    DT.LanguageKey,\r\n                                                    P.LastPurchasePrice,\r\n\r\n                                                    C.AdditionalStreetName,\r\n                                                    C.BuildingNumber,\r\n                                                    C.PlotIdentification,\r\n                                                    C.CitySubdivisionName,\r\n                                                    C.CountrySubentity, \r\n\r\n                                                    CT.Id,\r\n                                                    CT.Code,\r\n                                                    CT.Name,\r\n\r\n                                                    P.Markup,\r\n\r\n                                                    T2.Id,\r\n                                                    T2.Code,\r\n                                                    T2.Name,\r\n                                                    T2.Rate,\r\n                                                    T2.IsFixed,\r\n                                                    T2.IsTaxOnTotal ";

        /// <summary>
        /// Type, category, warehouse and user are inner joins, so a document lacking any of those
        /// rows is never returned. Everything else is a left join, so a document without items
        /// still yields one row with null item columns. Items, item taxes and product taxes
        /// multiply rows: two items, each with two stored taxes and one product tax, give 2 × 2 × 1
        /// = 4 rows for that document. The country joins through the customer, so it is null
        /// whenever the customer is.
        /// </summary>
        private static readonly string _TABLES = " Document AS D\r\n                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId\r\n                                                    INNER JOIN DocumentCategory DC ON DT.DocumentCategoryId = DC.Id\r\n                                                    INNER JOIN Warehouse W ON W.Id = D.WarehouseId\r\n                                                    INNER JOIN [User] U ON U.Id = D.UserId\r\n                                                    LEFT JOIN CashRegister CR ON CR.Id = D.CashRegisterId\r\n                                                    LEFT JOIN Customer C ON D.CustomerId = C.Id\r\n                                                    LEFT JOIN DocumentItem DI ON DI.DocumentId = D.Id\r\n                                                    LEFT JOIN Product P ON P.Id = DI.ProductId\r\n                                                    LEFT JOIN DocumentItemTax DIT ON DI.Id = DIT.DocumentItemId \r\n                                                    LEFT JOIN Tax ON Tax.Id = DIT.TaxId  \r\n                                                    LEFT JOIN Country CT ON C.CountryId = CT.Id \r\n                                                    LEFT JOIN ProductTax PT ON P.Id = PT.ProductId\r\n                                                    LEFT JOIN Tax T2 ON T2.Id = PT.TaxId ";

        /// <summary>
        /// Shared prefix for All (no filter), SEARCH_DOCUMENTS and GET_DOCUMENT_BY_ID, which append
        /// their own WHERE clauses.
        /// </summary>
        private static readonly string _SELECT_COLUMNS = "SELECT " + _COLUMNS + " FROM " + _TABLES;

        private const int DOCUMENT_CATEGORY_EXPENSES_ID = 1;
        /// <summary>
        /// Spliced into the shift report queries as a literal, so only sales documents add to shift
        /// totals.
        /// </summary>
        private const int DOCUMENT_CATEGORY_SALES_ID = 2;
        /// <summary>
        /// Spliced into GET_NUMBER_OF_INVENTORY_COUNTS as a literal.
        /// </summary>
        private const int DOCUMENT_CATEGORY_INVENTORY_ID = 3;

        #region SQL Queries

        private static string INSERT_DOCUMENT = "INSERT INTO Document (Number, UserId, CustomerId, CashRegisterId, ReferenceDocumentNumber, OrderNumber, Date, DueDate, StockDate, Total, InternalNote, Note, DateCreated, DateUpdated, DocumentTypeId, WarehouseId, Discount, DiscountType, DiscountApplyRule, PaidStatus) OUTPUT INSERTED.[Id] VALUES (@Number, @UserId, @CustomerId, @CashRegisterId, @ReferenceDocumentNumber, @OrderNumber, @Date, @DueDate, @StockDate, @Total, @InternalNote, @Note, @DateCreated, @DateCreated, @DocumentTypeId, @WarehouseId, @Discount, @DiscountType, @DiscountApplyRule, @PaidStatus)";
        /// <summary>
        /// Number, UserId, OrderNumber, CashRegisterId, DocumentTypeId, WarehouseId and DateCreated
        /// are not in the SET list, so this repository never changes them after insert.
        /// </summary>
        private static string UPDATE_DOCUMENT = "UPDATE Document SET Date=@Date, DueDate=@DueDate, StockDate=@StockDate, CustomerId=@CustomerId, ReferenceDocumentNumber=@ReferenceDocumentNumber, Discount=@Discount, DiscountType=@DiscountType, DiscountApplyRule=@DiscountApplyRule, Total=@Total, Note=@Note, InternalNote=@InternalNote, PaidStatus=@PaidStatus, DateUpdated=@DateUpdated WHERE Id=@Id";

        /// <summary>
        /// Stores the derived prices and totals computed on the DocumentItem alongside the raw
        /// inputs, and returns the new item id.
        /// </summary>
        private static string INSERT_DOCUMENT_ITEM = "INSERT INTO DocumentItem (DocumentId, ProductId, Quantity, ExpectedQuantity, Discount, DiscountType, DiscountApplyRule, PriceBeforeTax, Price, PriceAfterDiscount, PriceBeforeTaxAfterDiscount, Total, ProductCost, TotalAfterDocumentDiscount) OUTPUT INSERTED.[Id] VALUES (@DocumentId, @ProductId, @Quantity, @ExpectedQuantity, @Discount, @DiscountType, @DiscountApplyRule, @PriceBeforeTax, @Price, @PriceAfterDiscount, @PriceBeforeTaxAfterDiscount, @Total, @ProductCost, @TotalAfterDocumentDiscount)";
        /// <summary>
        /// DocumentId, ProductId and ProductCost are left as first inserted.
        /// </summary>
        private static string UPDATE_DOCUMENT_ITEM = "UPDATE DocumentItem SET Quantity=@Quantity, ExpectedQuantity=@ExpectedQuantity, PriceBeforeTax=@PriceBeforeTax, Discount=@Discount, PriceBeforeTaxAfterDiscount=@PriceBeforeTaxAfterDiscount, DiscountType=@DiscountType, DiscountApplyRule=@DiscountApplyRule, Price=@Price, PriceAfterDiscount=@PriceAfterDiscount, Total=@Total, TotalAfterDocumentDiscount=@TotalAfterDocumentDiscount WHERE Id=@Id";
        private static string INSERT_DOCUMENT_ITEM_TAX = "INSERT INTO DocumentItemTax (DocumentItemId, TaxId, Amount) VALUES (@Id, @TaxId, @Amount)";

        /// <summary>
        /// Removes every tax row of one item. Update runs it before rewriting an item's taxes and
        /// before deleting an item, so no tax row is left pointing at a removed item id.
        /// </summary>
        private static string DELETE_DOCUMENT_ITEM_TAXES = "DELETE FROM DocumentItemTax WHERE DocumentItemId=@id";

        /// <summary>
        /// UserId is bound from the document's user rather than from the payment.
        /// </summary>
        private static string INSERT_PAYMENT = "INSERT INTO Payment (DocumentId, PaymentTypeId, Amount, Date, UserId, DateCreated) OUTPUT INSERTED.[Id] VALUES (@DocumentId, @PaymentTypeId, @Amount, @Date, @UserId, @DateCreated)";
        /// <summary>
        /// DocumentId, UserId and DateCreated keep their inserted values.
        /// </summary>
        private static string UPDATE_PAYMENT = "UPDATE Payment SET PaymentTypeId=@PaymentTypeId, Amount=@Amount, Date=@Date WHERE Id=@Id";
        private static string DELETE_PAYMENT = "DELETE FROM Payment WHERE Id=@Id";
        /// <summary>
        /// The inner join to PaymentType leaves out any payment whose type row is missing.
        /// </summary>
        private static string SELECT_PAYMENTS_BY_DOCUMENT_ID = "SELECT P.Id, PT.Id, PT.Name, PT.MarkAsPaid, P.Amount, P.Date, PT.OpenCashDrawer FROM Payment P INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId WHERE P.DocumentId = @DocumentId";

        private static string SEARCH_DOCUMENTS =_SELECT_COLUMNS + "  WHERE (@CustomerId IS NULL OR D.CustomerId=@CustomerId) \r\n                AND (@DocumentNumber IS NULL OR D.Number=@DocumentNumber) \r\n                AND (@CashRegisterId IS NULL OR D.CashRegisterId=@CashRegisterId) \r\n                AND (@ReferenceDocumentNumber IS NULL OR D.ReferenceDocumentNumber=@ReferenceDocumentNumber) \r\n                AND (@DocumentTypeId IS NULL OR D.DocumentTypeId=@DocumentTypeId) \r\n                AND (@DocumentCategoryId IS NULL OR DC.Id=@DocumentCategoryId) \r\n                AND (@UserId IS NULL OR D.UserId=@UserId) \r\n                AND (@PaidStatus = 0 OR D.PaidStatus=@PaidStatus) \r\n                AND (@Start IS NULL OR (D.Date >= @Start AND D.Date <= @End))\r\n                AND (@ProductId IS NULL OR D.Id IN (SELECT DocumentId FROM DocumentItem WHERE ProductId=@ProductId)) ORDER BY D.Date, D.StockDate";
        /// <summary>
        /// Returns the same multi-row shape as All for a single document.
        /// </summary>
        private static string GET_DOCUMENT_BY_ID = _SELECT_COLUMNS + " WHERE D.Id=@Id";
        /// <summary>
        /// Changes only the customer. DateUpdated is left untouched.
        /// </summary>
        private static string SET_CUSTOMER = "UPDATE Document SET CustomerId=@CustomerId WHERE Id=@Id";

        /// <summary>
        /// Sums payment amounts per user and payment type. Payments on documents whose type has
        /// StockDirection 1 are subtracted. For example, a 100 cash payment on one document and a
        /// 30 cash payment on a StockDirection-1 document give 70 for that user and cash. Because
        /// the joins are inner, documents without payments add nothing.
        /// </summary>
        private static string SELECT_SHIFT_REPORTS_COLUMNS = "SELECT  U.Id, \r\n                                                                                U.FirstName, \r\n                                                                                U.LastName, \r\n                                                                                PT.Id, \r\n                                                                                PT.Name, \r\n                                                                                SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END) \r\n                                                                        FROM    [User] U \r\n                                                                                INNER JOIN Document D ON D.UserId = U.Id\r\n                                                                                INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id\r\n                                                                                INNER JOIN Payment P ON P.DocumentId = D.Id\r\n                                                                                INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId";

        /// <summary>
        /// Returns a BIT so Get&lt;bool&gt; can read it directly. TOP 1 lets the check stop at the
        /// first matching tax row.
        /// </summary>
        private static string TAX_EXISTS_IN_DOCUMENTS = "SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM DocumentItemTax WHERE TaxId=@Id) THEN CAST(1 AS BIT) ELSE CAST (0 AS BIT) END";

        /// <summary>
        /// The names are grouped too so they can be selected beside the aggregated sum.
        /// </summary>
        private static string _GROUP_BY_SHIFT_REPORTS = " GROUP   BY U.Id, U.FirstName, U.LastName, PT.Id, PT.Name ";
        /// <summary>
        /// Orders by user first, so each user's payment-type rows arrive together, sorted by type
        /// name.
        /// </summary>
        private static string _ORDER_BY_PAYMENT_TYPE = " ORDER   BY U.Id, PT.Name ";
        /// <summary>
        /// Counts sales documents with a non-zero StockDirection on one register that are not yet
        /// clocked out, for one user only.
        /// </summary>
        private static String SELECT_SHIFT_REPORT_BY_USER_ID = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0 AND D.CashRegisterId=@CashRegisterId AND D.IsClockedOut = 0 AND D.UserId=@UserId" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE;
        /// <summary>
        /// Same filter as SELECT_SHIFT_REPORT_BY_USER_ID, but for every user on the register.
        /// </summary>
        private static string SELECT_SHIFT_REPORTS = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0 AND D.CashRegisterId=@CashRegisterId AND D.IsClockedOut = 0" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE;

        /// <summary>
        /// Unlike SET_CUSTOMER, this also stamps DateUpdated.
        /// </summary>
        private static string UPDATE_PAID_STATUS = "UPDATE Document SET PaidStatus=@Status, DateUpdated=@DateUpdated WHERE Id=@Id";

        /// <summary>
        /// Gives the latest Date per product among documents of type id 1. A product with no such
        /// document has no row in the result.
        /// </summary>
        private static string SELECT_LAST_PURCHASE_DATES = "SELECT DI.ProductId AS Id, MAX(D.Date) AS Date FROM Document D INNER JOIN DocumentItem DI ON D.Id = DI.DocumentId WHERE D.DocumentTypeId = 1 AND DI.ProductId IN (@Ids) GROUP BY DI.ProductId";

        private static string SELECT_SHIFT_REPORTS_BY_DATE = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = " + DOCUMENT_CATEGORY_SALES_ID + " AND DT.StockDirection <> 0 AND CashregisterId=@CashRegisterId AND D.Date=@Date" + _GROUP_BY_SHIFT_REPORTS + _ORDER_BY_PAYMENT_TYPE;

        /// <summary>
        /// Sets the flag on the listed users' open documents for one register, which drops them
        /// from SELECT_SHIFT_REPORT_BY_USER_ID and SELECT_SHIFT_REPORTS.
        /// </summary>
        private static string CLOCK_OUT_USERS = "UPDATE Document SET IsClockedOut=1 WHERE CashregisterId=@CashRegisterId AND IsClockedOut=0 AND UserId IN (@Ids)";

        /// <summary>
        /// Returns the stored item ids, which Update compares with the items held in memory.
        /// </summary>
        private static string SELECT_ITEM_IDS_BY_DOCUMENT_ID = "SELECT I.Id FROM DocumentItem I WHERE I.DocumentId = @DocumentId";

        private static string DELETE_DOCUMENT_ITEM = "DELETE FROM DocumentItem WHERE Id = @Id";

        /// <summary>
        /// IDENT_CURRENT returns the last identity value generated for the Document table in any
        /// session or scope. That is not necessarily the highest Id still present.
        /// </summary>
        private static string GET_LAST_DOCUMENT_ID = "SELECT IDENT_CURRENT('Document')";

        /// <summary>
        /// The year comes from DATEPART on Date. MAX gives NULL when that type has no document in
        /// the year.
        /// </summary>
        private static string GET_LAST_DOCUMENT_ID_BY_DOCUMENT_TYPE_AND_YEAR = "SELECT MAX(Id) FROM Document WHERE DocumentTypeId=@DocumentTypeId AND DATEPART(YEAR, Date) = @Year";

        private static string GET_NUMBER_OF_INVENTORY_COUNTS = "SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId=" + DOCUMENT_CATEGORY_INVENTORY_ID;

        /// <summary>
        /// One row per tax, summing stored amounts over all items of the document. Two items
        /// carrying the same tax with amounts 1.50 and 2.50 give a single row of 4.00. Only taxes
        /// written to DocumentItemTax count; ProductTax is not read here.
        /// </summary>
        private static string GET_DOCUMENT_TAX_AMOUNTS = @"SELECT	T.Id, 
		                                                                    T.Code, 
		                                                                    T.Name, 
		                                                                    T.Rate, 
		                                                                    T.IsFixed, 
		                                                                    T.IsTaxOnTotal, 
		                                                                    SUM(DIT.Amount) AS Amount
                                                                    FROM    DocumentItem AS DI INNER JOIN
                                                                            DocumentItemTax AS DIT ON DIT.DocumentItemId = DI.Id INNER JOIN
                                                                            Tax AS T ON T.Id = DIT.TaxId
                                                                    WHERE   (DI.DocumentId = @Id)
                                                                    GROUP BY T.Id, T.Code, T.Name, T.Rate, T.IsFixed, T.IsTaxOnTotal";

        /// <summary>
        /// Attaches every still-open payment to the given Z report, whatever its register or
        /// document.
        /// </summary>
        private static string CLOSE_OPEN_PAYMENTS = "UPDATE Payment SET ZReportId = @Id WHERE ZReportId IS NULL";

        /// <summary>
        /// Clears the open state of every document on every register and for every user at once.
        /// </summary>
        private static string CLOCK_OUT_ALL_DOCUMENTS = "UPDATE Document SET IsClockedOut=1 WHERE IsClockedOut=0";

        /// <summary>
        /// Gives each open payment the Z report whose document range holds its document; payments
        /// outside every range stay open.
        /// </summary>
        private static string UPDATE_Z_REPORT_FOR_OPEN_PAYMENTS = "UPDATE Payment SET ZReportId = (SELECT MIN(Z.Id) FROM ZReport Z WHERE Payment.DocumentId BETWEEN Z.FromDocumentId AND Z.ToDocumentId) WHERE ZReportId IS NULL";

        #endregion SQL Queries

        /// <summary>
        /// Requires document.Id to be set already, since the item row is keyed by it.
        /// TotalAfterDocumentDiscount is computed from the whole document.Items list, because the
        /// handler works out this item's total after the document-level discount from all items.
        /// Taxes are written last so they can use the new item id.
        /// </summary>
        private static void InsertDocumentItem(Document document, Connector connector, SqlTransaction transaction, DocumentItem item)
        {
            var parameters = new[] {
                    new QueryParameter("DocumentId", document.Id),
                    new QueryParameter("ProductId", item.Product.Id),
                    new QueryParameter("Quantity", item.Quantity),
                    new QueryParameter("ExpectedQuantity", item.ExpectedQuantity),
                    new QueryParameter("PriceBeforeTax", item.PriceBeforeTax),
                    new QueryParameter("Discount", item.Discount.Value),
                    new QueryParameter("DiscountType", item.Discount.DiscountType),
                    new QueryParameter("DiscountApplyRule", item.Discount.DiscountApplyRule),
                    new QueryParameter("Price", item.Price),
                    new QueryParameter("PriceBeforeTaxAfterDiscount", item.PriceBeforeTaxWithDiscount),
                    new QueryParameter("PriceAfterDiscount", item.PriceWithDiscount),
                    new QueryParameter("Total", item.Total),
                    new QueryParameter("ProductCost", item.Product.Cost),
                    new QueryParameter("TotalAfterDocumentDiscount", TaxHandlerResolver.GetInstance().GetItemTotalAfterCartDiscount(document, document.Items, item))
                };

            // SelectValue returns the id from the OUTPUT clause of the insert.
            var id = connector.SelectValue<int>(INSERT_DOCUMENT_ITEM, parameters, transaction: transaction);

            if (id > 0)
            {
                item.Id = id;
            }

            // Must follow the Id assignment, because each tax row is keyed by item.Id.
            InsertDocumentItemTaxes(document, item, connector, transaction);
        }

        /// <summary>
        /// Records the payment under the document's user. The generated id is written back to the
        /// payment.
        /// </summary>
        private static void InsertPayment(Document document, Connector connector, SqlTransaction transaction, Payment payment)
        {
            var parameters = new[] {
                    new QueryParameter("DocumentId", document.Id),
                    new QueryParameter("PaymentTypeId", payment.PaymentType.Id),
                    new QueryParameter("Amount", payment.Amount),
                    new QueryParameter("Date", payment.Date),
                    new QueryParameter("UserId", document.User.Id),
                    new QueryParameter("DateCreated", payment.DateCreated),
                };

            var id = connector.SelectValue<int>(INSERT_PAYMENT, parameters, transaction: transaction);

            // Once the id is set, a later Update finds the payment among the stored ids and
            // updates it instead of inserting it again.
            payment.Id = id;
        }



        /// <summary>
        /// Writes one DocumentItemTax row per tax on the item, and nothing when Taxes is empty.
        /// Fixed taxes are per unit, so for example rate 0.50 on quantity 3 stores 1.50. Other
        /// taxes get their amount from the tax handler, which is given the whole document and item
        /// list.
        /// </summary>
        private static void InsertDocumentItemTaxes(Document document, DocumentItem item, Connector connector, SqlTransaction transaction)
        {
            if (item.Taxes.Any())
            {
                foreach (var tax in item.Taxes)
                {
                    // The fixed branch ignores price and discounts. The handler branch depends on
                    // the document and all its items, which is why Update rewrites the taxes of
                    // every kept item.
                    var taxAmount = tax.IsFixed ? tax.Rate * item.Quantity : TaxHandlerResolver.GetInstance().GetTaxAmount(document, document.Items, item, tax);

                    connector.Execute(INSERT_DOCUMENT_ITEM_TAX, new[] {
                                new QueryParameter("Id", item.Id),
                                new QueryParameter("TaxId", tax.Id),
                                new QueryParameter("Amount", taxAmount)
                            }, transaction: transaction);
                }
            }
        }

        /// <summary>
        /// Reads the item ids currently stored for a document. Only Update calls it.
        /// </summary>
        private IEnumerable<Int32> GetItemIds(object documentId)
        {
            return GetList<Int32>(SELECT_ITEM_IDS_BY_DOCUMENT_ID, QueryParameter.Single("DocumentId", documentId));
        }

        /// <summary>
        /// Payments are not filled here; only GetById loads them.
        /// </summary>
        public override IEnumerable<Document> All()
        {
            return GetList(_SELECT_COLUMNS, documentExtractor);
        }
        /// <summary>
        /// Dereferences User, DocumentType, Warehouse and Discount, so these must be non-null.
        /// Customer and CashRegister may be null and are then stored as null. Returns true when the
        /// generated document id is positive.
        /// </summary>
        public override bool Insert(Document document)
        {
            using (var connector = new Connector())
            using (var conn = new SqlConnection(Connector.ConnectionString))
            {
                conn.Open();
                // Every statement below receives this transaction, so Commit or Rollback covers
                // the document, items, taxes and payments together.
                using (var transaction = conn.BeginTransaction())
                {
                    logger.Debug("Creating document " + document.Number);
                    try
                    {
                        var id = connector.SelectValue<int>(INSERT_DOCUMENT, new[] {
                                new QueryParameter("Number", document.Number),
                                new QueryParameter("UserId", document.User.Id),
                                new QueryParameter("CustomerId", document.Customer?.Id),
                                new QueryParameter("ReferenceDocumentNumber", document.ReferenceDocumentNumber),
                                new QueryParameter("OrderNumber", document.OrderNumber),
                                new QueryParameter("Date", document.Date),
                                new QueryParameter("DueDate", document.DueDate),
                                new QueryParameter("StockDate", document.StockDate),
                                new QueryParameter("Total", document.Total),
                                new QueryParameter("DateCreated", document.DateCreated),
                                new QueryParameter("DocumentTypeId", document.DocumentType.Id),
                                new QueryParameter("WarehouseId", document.Warehouse.Id),
                                new QueryParameter("InternalNote", document.InternalNote),
                                new QueryParameter("Note", document.Note),
                                new QueryParameter("Discount", document.Discount.Value),
                                new QueryParameter("DiscountType", (int)document.Discount.DiscountType),
                                new QueryParameter("DiscountApplyRule", (int)document.Discount.DiscountApplyRule),
                                new QueryParameter("PaidStatus", (int)document.PaidStatus),
                                new QueryParameter("CashRegisterId", document.CashRegister?.Id)
                            }, transaction: transaction);

                        // Must be set before the item loop, because InsertDocumentItem reads
                        // document.Id. After a rollback, this id and any item and payment ids
                        // assigned in the loops stay on the objects even though their rows are
                        // gone.
                        document.Id = id;

                        logger.Debug(String.Format("Document created successfully. Document id: {0}. Inserting document items.", document.Id));

                        foreach (var item in document.Items)
                        {
                            InsertDocumentItem(document, connector, transaction, item);
                        }

                        logger.Debug("Document items inserted successfully. Inserting document payments");

                        foreach (var payment in document.Payments)
                        {
                            InsertPayment(document, connector, transaction, payment);
                        }

                        logger.Debug("Document created successfully. Committing transaction.");

                        transaction.Commit();

                        return id > 0;
                    }
                    catch (Exception ex)
                    {
                        // A failed rollback is logged and swallowed so that throw; below rethrows
                        // the original exception with its stack intact.
                        logger.Error(ex);
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", ex2);
                        }

                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Updates the document, its items and its payments in one transaction. Stored items and
        /// payments the document no longer holds are deleted, ones without a stored id are
        /// inserted, and the taxes of kept items are written again.
        /// </summary>
        public override void Update(Document document)
        {
            // Stored item and payment ids are read before the transaction starts, on separate
            // calls, and then compared with the ids held in memory.
            var itemIds = GetItemIds(document.Id).ToList();
            var paymentIds = GetPayments(document.Id).Select(x => Convert.ToInt32(x.Id)).ToList();

            using (var connector = new Connector())
            using (var conn = new SqlConnection(Connector.ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    logger.Debug("Updating document " + document.Number);
                    try
                    {
                        // DateUpdated is set from the local clock at the time of the call.
                        connector.Execute(UPDATE_DOCUMENT, new[] {
                                new QueryParameter("Id", document.Id),
                                new QueryParameter("Date", document.Date),
                                new QueryParameter("DueDate", document.DueDate),
                                new QueryParameter("StockDate", document.StockDate),
                                new QueryParameter("CustomerId", document.Customer?.Id),
                                new QueryParameter("ReferenceDocumentNumber", document.ReferenceDocumentNumber),
                                new QueryParameter("Discount", document.Discount.Value),
                                new QueryParameter("DiscountType", (int)document.Discount.DiscountType),
                                new QueryParameter("DiscountApplyRule", (int)document.Discount.DiscountApplyRule),
                                new QueryParameter("Total", document.Total),
                                new QueryParameter("Note", document.Note),
                                new QueryParameter("InternalNote", document.InternalNote),
                                new QueryParameter("PaidStatus", (int)document.PaidStatus),
                                new QueryParameter("DateUpdated", DateTime.Now)
                            }, transaction: transaction);

                        // Stored ids absent from the in-memory items are deleted. For stored {5,
                        // 6, 7} and in-memory items 5 and 7 plus one with a null id, item 6 is
                        // deleted, 5 and 7 are updated and the new item is inserted.
                        var keptItemIds = document.Items.Where(x => x.Id != null).Select(x => Convert.ToInt32(x.Id)).ToList();
                        foreach (var id in itemIds.Except(keptItemIds))
                        {
                            // Tax rows are removed before their item row, in the same order Update
                            // uses everywhere.
                            connector.Execute(DELETE_DOCUMENT_ITEM_TAXES, QueryParameter.Single("Id", id), transaction: transaction);
                            connector.Execute(DELETE_DOCUMENT_ITEM, QueryParameter.Single("Id", id), transaction: transaction);
                        }

                        foreach (var item in document.Items)
                        {
                            // An item whose id is null or not among this document's stored ids is
                            // inserted as a new row and receives a new id.
                            if (item.Id == null || !itemIds.Contains(Convert.ToInt32(item.Id)))
                            {
                                InsertDocumentItem(document, connector, transaction, item);
                                continue;
                            }

                            connector.Execute(UPDATE_DOCUMENT_ITEM, new[] {
                                    new QueryParameter("Id", item.Id),
                                    new QueryParameter("Quantity", item.Quantity),
                                    new QueryParameter("ExpectedQuantity", item.ExpectedQuantity),
                                    new QueryParameter("PriceBeforeTax", item.PriceBeforeTax),
                                    new QueryParameter("Discount", item.Discount.Value),
                                    new QueryParameter("DiscountType", item.Discount.DiscountType),
                                    new QueryParameter("DiscountApplyRule", item.Discount.DiscountApplyRule),
                                    new QueryParameter("Price", item.Price),
                                    new QueryParameter("PriceBeforeTaxAfterDiscount", item.PriceBeforeTaxWithDiscount),
                                    new QueryParameter("PriceAfterDiscount", item.PriceWithDiscount),
                                    new QueryParameter("Total", item.Total),
                                    new QueryParameter("TotalAfterDocumentDiscount", TaxHandlerResolver.GetInstance().GetItemTotalAfterCartDiscount(document, document.Items, item))
                                }, transaction: transaction);

                            // Taxes are deleted and recalculated for every kept item, because
                            // amounts computed through the handler depend on the whole document,
                            // such as its discount and other items.
                            connector.Execute(DELETE_DOCUMENT_ITEM_TAXES, QueryParameter.Single("Id", item.Id), transaction: transaction);
                            InsertDocumentItemTaxes(document, item, connector, transaction);
                        }

                        // Payments follow the same rule as items: stored ids no longer held in
                        // memory are deleted.
                        var keptPaymentIds = document.Payments.Where(x => x.Id != null).Select(x => Convert.ToInt32(x.Id)).ToList();
                        foreach (var id in paymentIds.Except(keptPaymentIds))
                        {
                            connector.Execute(DELETE_PAYMENT, QueryParameter.Single("Id", id), transaction: transaction);
                        }

                        foreach (var payment in document.Payments)
                        {
                            // A payment with a null id, or an id not stored for this document, is
                            // inserted as new.
                            if (payment.Id == null || !paymentIds.Contains(Convert.ToInt32(payment.Id)))
                            {
                                InsertPayment(document, connector, transaction, payment);
                                continue;
                            }

                            connector.Execute(UPDATE_PAYMENT, new[] {
                                    new QueryParameter("Id", payment.Id),
                                    new QueryParameter("PaymentTypeId", payment.PaymentType.Id),
                                    new QueryParameter("Amount", payment.Amount),
                                    new QueryParameter("Date", payment.Date)
                                }, transaction: transaction);
                        }

                        // Nothing is returned. A failure surfaces only as the rethrown exception
                        // after rollback.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", ex2);
                        }

                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Runs outside any transaction. Customer must be non-null, since its Id is read.
        /// </summary>
        public void SetCustomer(Document document, Customer customer)
        {
            this.Execute(SET_CUSTOMER, new[] { new QueryParameter("Id", document.Id), new QueryParameter("CustomerId", customer.Id) });
        }
        /// <summary>
        /// A null filter object becomes a null parameter, which switches its clause off in
        /// SEARCH_DOCUMENTS. The two number strings pass through TrimToNull before binding.
        /// PaidStatus is cast to int, where 0 means any status. Payments are not loaded on the
        /// results.
        /// </summary>
        public IEnumerable<Document> Search(DocumentSearchParameters search)
        {
            var parameters = new[] {
                new QueryParameter("UserId", search.User?.Id),
                new QueryParameter("Start", search.Start),
                new QueryParameter("End", search.End),
                new QueryParameter("CashRegisterId", search.CashRegister?.Id),
                new QueryParameter("CustomerId", search.Customer?.Id),
                new QueryParameter("ProductId", search.Product?.Id),
                new QueryParameter("DocumentTypeId", search.DocumentType?.Id),
                new QueryParameter("DocumentCategoryId", search.DocumentCategory?.Id),
                new QueryParameter("DocumentNumber", search.DocumentNumber.TrimToNull()),
                new QueryParameter("ReferenceDocumentNumber", search.ReferenceDocumentNumber.TrimToNull()),
                new QueryParameter("PaidStatus", (int)search.PaidStatus)
            };

            return GetList<Document>(SEARCH_DOCUMENTS, parameters, documentExtractor);
        }
        public ShiftReport GetShiftReport(object userId, object cashRegisterId)
        {
            // The query already limits rows to one user and one register. FirstOrDefault returns
            // null when that user has no open sales payments there.
            return GetList<ShiftReport>(SELECT_SHIFT_REPORT_BY_USER_ID, new[] { new QueryParameter("UserId", userId), new QueryParameter("CashRegisterId", cashRegisterId) }, shiftReportExtractor).FirstOrDefault();
        }
        public IEnumerable<ShiftReport> GetShiftReports(object cashRegisterId)
        {
            // Open (not clocked-out) sales totals for every user on the register, one report per
            // user as built by the extractor.
            return GetList<ShiftReport>(SELECT_SHIFT_REPORTS, QueryParameter.Single("CashRegisterId", cashRegisterId), shiftReportExtractor);
        }
        public IEnumerable<ShiftReport> GetShiftReports(object cashRegisterId, DateTime date)
        {
            // Uses SELECT_SHIFT_REPORTS_BY_DATE, so documents already clocked out on that date are
            // included.
            return GetList<ShiftReport>(SELECT_SHIFT_REPORTS_BY_DATE, new[] { new QueryParameter("Date", date), new QueryParameter("CashRegisterId", cashRegisterId) }, shiftReportExtractor);
        }
        public void ClockOut(object cashRegisterId, IEnumerable<object> usersIds)
        {
            // The user id list is bound as the single parameter Ids, used by the IN clause of
            // CLOCK_OUT_USERS.
            this.Execute(CLOCK_OUT_USERS, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Ids", usersIds) });
        }
        public override Document GetById(object id)
        {
            // All joined rows for the id go to the extractor. FirstOrDefault yields null when no
            // document has this id, or when one of its inner-joined rows is missing.
            var document = GetList(GET_DOCUMENT_BY_ID, QueryParameter.Single("Id", id), documentExtractor).FirstOrDefault();

            if (document != null)
            {
                // Payments come from a second query, run only when the document exists.
                document.Payments = GetPayments(id).ToList();
            }

            return document;
        }
        /// <summary>
        /// Used by GetById and, for the stored payment ids, by Update.
        /// </summary>
        public IEnumerable<Payment> GetPayments(object documentId)
        {
            return GetList<Payment>(SELECT_PAYMENTS_BY_DOCUMENT_ID, QueryParameter.Single("DocumentId", documentId), paymentRowMapper).ToList();
        }
        public int GetLastDocumentId()
        {
            // Converts the IDENT_CURRENT result to int.
            return Convert.ToInt32(Get<object>(GET_LAST_DOCUMENT_ID));
        }
        internal object GetLastDocumentId(object documentTypeId, int year)
        {
            // Returns the raw MAX(Id) without conversion, so callers get the database null value
            // when the type has no document in that year.
            return Get<object>(GET_LAST_DOCUMENT_ID_BY_DOCUMENT_TYPE_AND_YEAR, new[] { new QueryParameter("DocumentTypeId", documentTypeId), new QueryParameter("Year", year) });
        }
        public int GetNumberOfInventoryCounts()
        {
            // Counts documents of every type in the inventory category.
            return Convert.ToInt32(Get<object>(GET_NUMBER_OF_INVENTORY_COUNTS));
        }
        public void SetPaidStatus(object documentId, PaidStatus status)
        {
            // Stamps DateUpdated with the local time along with the new status.
            Execute(UPDATE_PAID_STATUS, new[] { new QueryParameter("Id", documentId), new QueryParameter("Status", (int)status), new QueryParameter("DateUpdated", DateTime.Now) });
        }
        public IEnumerable<EntityDate> GetLastPurchaseDate(IEnumerable<Object> productIds)
        {
            // The product ids are bound as the single parameter Ids. Products never on a type 1
            // document are absent from the result.
            return this.GetList<EntityDate>(SELECT_LAST_PURCHASE_DATES, QueryParameter.Single("Ids", productIds), entityDateRowMapper);
        }
        public bool TaxExistsInDocuments(object taxId)
        {
            // True when any stored item tax row uses this tax.
            return Get<bool>(TAX_EXISTS_IN_DOCUMENTS, QueryParameter.Single("Id", taxId));
        }
        public IEnumerable<TaxAmount> GetDocumentTaxes(Object id)
        {
            // One TaxAmount per tax used on the document, summed over its items as in
            // GET_DOCUMENT_TAX_AMOUNTS.
            return this.GetList<TaxAmount>(GET_DOCUMENT_TAX_AMOUNTS, QueryParameter.Single("Id", id), taxAmountRowMapper);
        }
        internal void CloseOpenPayments(ZReport report)
        {
            // The report must already have an Id. Every payment with no Z report gets that id,
            // whatever its register.
            this.Execute(CLOSE_OPEN_PAYMENTS, QueryParameter.Single("Id", report.Id));
        }

        public void ClockOutAllDocuments()
        {
            // Applies CLOCK_OUT_ALL_DOCUMENTS with no parameters.
            this.Execute(CLOCK_OUT_ALL_DOCUMENTS);
        }

        public void UpdateZReportForAllPayments()
        {
            // Unlike CloseOpenPayments, which sends all open payments to one report, this picks
            // for each payment the lowest Z report id whose document range covers it.
            this.Execute(UPDATE_Z_REPORT_FOR_OPEN_PAYMENTS);
        }
    }
}

/*
 * Builds reporting figures from the local SQLite documents, payments and Z reports. It produces
 * chart series for a date range, and it produces counts, totals and breakdowns either for the open
 * period or for one numbered Z report. Each method binds its arguments as SQLiteQueryParameter
 * values and passes a fixed SQL string, plus one of the shared static mappers or extractors, to
 * the inherited Get or GetList helpers. The SQL strings are composed once in static fields from
 * shared fragments, so the open-period and Z-report variants of a figure differ only in the range
 * clause appended. Throughout, category 2 documents with StockDirection 1 are subtracted, other
 * nonzero directions are added, and direction 0 is excluded.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using Brinevex.Storage.Local.Data.RowMappers.Reporting;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Adds no instance state to Repository. Every query text and mapper is static and read-only,
    /// so calls need no particular order.
    /// </summary>
    public class ReportingRepository : Repository
    {
        /// <summary>
        /// Groups by the month of D.Date. STRFTIME('%m') yields two-digit text such as 03, so
        /// Category is a string, and months without matching documents produce no row. Direction 1
        /// documents enter with negated totals: a 100 sale and a 30 direction-1 document in one
        /// month give Value 70.
        /// </summary>
        private static readonly string SELECT_MONTHLY_SALES = @"SELECT STRFTIME('%m', D.Date) as Category, SUM(CASE WHEN DT.StockDirection=1 THEN -D.Total ELSE D.Total END) AS Value 
                                                                FROM Document AS D INNER JOIN DocumentType DT ON D.DocumentTypeId=DT.Id 
                                                                WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.Date BETWEEN :Start AND :End GROUP BY STRFTIME('%m', D.Date)";

        /// <summary>
        /// Buckets by the hour of DateCreated while the range filter uses Date, so the two columns
        /// play separate roles. Hours come as two-digit text from 00 to 23, and empty hours are
        /// absent. Totals are signed as in the monthly query.
        /// </summary>
        private static readonly string SELECT_HOURLY_SALES = "SELECT STRFTIME('%H', D.DateCreated) as Category, SUM(CASE WHEN DT.StockDirection=1 THEN -D.Total ELSE D.Total END) AS Value FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.Date BETWEEN :Start AND :End GROUP BY STRFTIME('%H', D.DateCreated)";

        /// <summary>
        /// Counts documents rather than summing amounts, and keeps only StockDirection 2. Direction
        /// 1 documents therefore neither add to nor subtract from these counts.
        /// </summary>
        private static readonly string SELECT_HOURLY_SALES_COUNT = "SELECT STRFTIME('%H', D.DateCreated) AS Category, COUNT(*) AS Value FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Date BETWEEN :Start AND :End GROUP BY STRFTIME('%H', D.DateCreated)";

        /// <summary>
        /// Ranks products by the signed sum of item totals after document discount; multiplying by
        /// 1.0000 or -1.0000 keeps the arithmetic real. Grouping by P.Id keeps two products with
        /// the same name apart. :Limit caps the rows after the descending sort, so a product whose
        /// direction 1 amounts outweigh the rest sorts last.
        /// </summary>
        private static readonly string SELECT_TOP_PRODUCTS = @" SELECT  P.Name, 
                                                                        SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) AS Total 
                                                                FROM    Product P INNER JOIN 
                                                                        DocumentItem D ON D.ProductId = P.Id INNER JOIN
                                                                        Document H ON D.DocumentId = H.Id INNER JOIN 
                                                                        DocumentType DT ON DT.Id = H.DocumentTypeId 
                                                                WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND H.Date BETWEEN :Start AND :End
                                                                GROUP   BY P.Id, P.Name 
                                                                ORDER   BY SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) DESC 
                                                                        LIMIT :Limit";

        /// <summary>
        /// Starts from Product with a LEFT JOIN to ProductGroup, so products without a group fall
        /// under a NULL name and form one row. Grouping by G.Name also merges distinct groups that
        /// share a name. No LIMIT applies, so every group with matching items is returned.
        /// </summary>
        private static readonly string SELECT_TOP_GROUPS = @"   SELECT  G.Name, 
                                                                        SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) AS Total 
                                                                FROM    Product P LEFT JOIN 
                                                                        ProductGroup G ON G.Id = P.ProductGroupId INNER JOIN
                                                                        DocumentItem D ON D.ProductId = P.Id INNER JOIN 
                                                                        Document H ON D.DocumentId = H.Id INNER JOIN 
                                                                        DocumentType DT ON DT.Id = H.DocumentTypeId 
                                                                WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND H.Date BETWEEN :Start AND :End
                                                                GROUP   BY G.Name
                                                                ORDER   BY SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) DESC";

        /// <summary>
        /// Sums whole document totals per customer, signed like the other queries. The inner join
        /// to Customer drops documents without a matching customer. Grouping is by C.Id, and the
        /// row count is capped at five by the SQL text itself, not by any caller argument.
        /// </summary>
        private static readonly string SELECT_TOP_CUSTOMERS = @"SELECT  C.Name, 
                                                                        SUM(CASE WHEN DT.StockDirection=1 THEN -H.Total ELSE H.Total END) AS TotalByCustomer
                                                                FROM    Document H INNER JOIN 
                                                                        DocumentType DT ON DT.Id = H.DocumentTypeId INNER JOIN 
                                                                        Customer C ON C.Id = H.CustomerId 
                                                                WHERE   DT.DocumentCategoryId = 2 
                                                                        AND DT.StockDirection <> 0
                                                                        AND H.Date BETWEEN :Start AND :End 
                                                                GROUP   BY C.Id 
                                                                ORDER   BY TotalByCustomer DESC
                                                                LIMIT   5 ";

        /// <summary>
        /// Used only by GetMonthlySales. Like the other mappers it is static, so every repository
        /// instance shares it.
        /// </summary>
        static readonly MonthlyChartItemRowMapper monthlyChartItemRowMapper = new MonthlyChartItemRowMapper();

        /// <summary>
        /// Shared by the hourly, hourly count, top product and top customer queries, which all
        /// return a name or category column plus one number.
        /// </summary>
        static readonly ChartItemRowMapper chartItemRowMapper = new ChartItemRowMapper();

        /// <summary>
        /// Used only by the top group query, whose name column can be NULL for products without a
        /// group.
        /// </summary>
        static readonly ProductGroupsChartItemRowMapper productGroupChartItemRowMapper = new ProductGroupsChartItemRowMapper();

        /// <summary>
        /// Gets monthly sales.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<Pos.Core.Models.Reporting.ChartItem> GetMonthlySales(int year)
        {
            // Start and End are the year's 1 January and 31 December, both at midnight. They are
            // bound to :Start and :End in the SQL's BETWEEN, which includes both ends.
            return GetList<Pos.Core.Models.Reporting.ChartItem>(SELECT_MONTHLY_SALES, new[] {
                new SQLiteQueryParameter("Start", new DateTime(year, 1, 1)),
                new SQLiteQueryParameter("End", new DateTime(year, 12, 31))
            }, monthlyChartItemRowMapper);
        }

        /// <summary>
        /// Gets hourly sales.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<Pos.Core.Models.Reporting.ChartItem> GetHourlySales(DateTime start, DateTime end)
        {
            // Start and end go straight into the inclusive BETWEEN on D.Date, so the caller's
            // values decide how much of each boundary day counts.
            return GetList<Pos.Core.Models.Reporting.ChartItem>(SELECT_HOURLY_SALES, new[] {
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end)
            }, chartItemRowMapper);
        }

        /// <summary>
        /// Gets hourly sales count.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<ChartItem> GetHourlySalesCount(DateTime start, DateTime end)
        {
            // Uses the same parameters and mapper as GetHourlySales, so the count and amount
            // series come back in the same Category/Value shape keyed by hour.
            return GetList(SELECT_HOURLY_SALES_COUNT, new[] {
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end)
            }, chartItemRowMapper);
        }

        /// <summary>
        /// Gets top selling products.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="limit">The limit.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<ChartItem> GetTopSellingProducts(DateTime start, DateTime end, int limit)
        {
            // Limit is bound as :Limit. In SQLite a negative LIMIT removes the cap, and zero
            // returns no rows.
            return GetList(SELECT_TOP_PRODUCTS, new[] {
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end),
                new SQLiteQueryParameter("Limit", limit)
            }, chartItemRowMapper);
        }

        /// <summary>
        /// Gets top selling groups.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<ChartItem> GetTopSellingGroups(DateTime start, DateTime end)
        {
            // Uses productGroupChartItemRowMapper rather than the shared chart mapper. Rows may
            // carry a NULL name for products without a group.
            return GetList(SELECT_TOP_GROUPS, new[] {
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end)
            }, productGroupChartItemRowMapper);
        }

        /// <summary>
        /// Gets top selling customers.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>IEnumerable&lt;Brinevex.Pos.Core.Models.Reporting.ChartItem&gt;.</returns>
        public IEnumerable<ChartItem> GetTopCustomers(DateTime start, DateTime end)
        {
            // Only the date range is bound; the five-row cap is fixed in the SQL text.
            return GetList(SELECT_TOP_CUSTOMERS, new[] {
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end)
            }, chartItemRowMapper);
        }

        private static readonly string _Z_REPORT_DOCUMENT_RANGE = @" AND D.Id >= (SELECT FromDocumentId FROM ZReport WHERE Number=:Number) AND D.Id <= (SELECT ToDocumentId FROM ZReport WHERE Number=:Number) ";
        private static readonly string _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART = @" AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport) ";
        /// <summary>
        /// Selects payments on documents that some Z report already covers but whose ZReportId is
        /// still NULL. It refers to Payment through the alias P, so only queries that join Payment
        /// as P can append it. With an empty ZReport table, MAX gives NULL and no row matches.
        /// </summary>
        private static readonly string _OPEN_PAYMENT_AND_LESS_THEN_LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART = @" AND D.Id <= (SELECT MAX(IFNULL(ToDocumentId,0)) FROM ZReport) AND P.ZReportId IS NULL ";

        /// <summary>
        /// Base count of category 2, StockDirection 2 documents. It ends with a space so that range
        /// fragments starting with AND can be appended.
        /// </summary>
        private static readonly string _SELECT_SALES_COUNT = @"SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 ";
        /// <summary>
        /// Writes the open-period condition inline rather than through
        /// _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART; the condition is identical.
        /// </summary>
        private static readonly string SELECT_OPEN_SALES_COUNT = _SELECT_SALES_COUNT + " AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport)";
        /// <summary>
        /// The range fragment uses :Number twice; both occurrences are bound by one named
        /// parameter.
        /// </summary>
        private static readonly string SELECT_SALES_COUNT_BY_Z_REPORT = _SELECT_SALES_COUNT + _Z_REPORT_DOCUMENT_RANGE;

        /// <summary>
        /// Same base as the sales count, but it keeps StockDirection 1 instead of 2.
        /// </summary>
        private static readonly string _SELECT_REFUND_COUNT = @"SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 1 ";
        /// <summary>
        /// Open-period refund count, using the shared fragment for documents after the last Z
        /// report.
        /// </summary>
        private static readonly string SELECT_OPEN_REFUND_COUNT = _SELECT_REFUND_COUNT + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART;
        /// <summary>
        /// Refund count within one Z report's inclusive document range.
        /// </summary>
        private static readonly string SELECT_REFUND_COUNT_BY_Z_REPORT = _SELECT_REFUND_COUNT + _Z_REPORT_DOCUMENT_RANGE;

        /// <summary>
        /// Takes the smallest Id among open StockDirection 2 documents and returns that document's
        /// Number. With no open sale, MIN is NULL, Id = NULL matches nothing, and no row comes
        /// back. First means lowest Id, not lowest Number.
        /// </summary>
        private static readonly string SELECT_FIRST_OPEN_SALE_IN_DAY = @"SELECT Number FROM Document WHERE Id = (SELECT MIN(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport))";

        /// <summary>
        /// Same as the first-open-sale query, but it uses MAX(D.Id), so it returns the Number of
        /// the open sale with the highest Id.
        /// </summary>
        private static readonly string SELECT_LAST_OPEN_SALE_IN_DAY = @"SELECT Number FROM Document WHERE Id = (SELECT MAX(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport))";

        /// <summary>
        /// Both bounds of the Z report are applied, so a report without a sale gives no number.
        /// </summary>
        private static readonly string SELECT_FIRST_SALE_IN_Z_REPORT = @"SELECT Number FROM Document WHERE Id = (SELECT MIN(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Id >= (SELECT FromDocumentId FROM ZReport WHERE Number=:Number) AND D.Id <= (SELECT ToDocumentId FROM ZReport WHERE Number=:Number))";

        /// <summary>
        /// Same as SELECT_FIRST_SALE_IN_Z_REPORT, but MAX picks the highest Id in the range.
        /// </summary>
        private static readonly string SELECT_LAST_SALE_IN_Z_REPORT = @"SELECT Number FROM Document WHERE Id = (SELECT MAX(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Id >= (SELECT FromDocumentId FROM ZReport WHERE Number=:Number) AND D.Id <= (SELECT ToDocumentId FROM ZReport WHERE Number=:Number))";

        /// <summary>
        /// Column list and joins for the open shift report: user, payment type and signed payment
        /// amount. The user comes from the document through D.UserId. The SUM column has no alias,
        /// so readers must rely on its position.
        /// </summary>
        private static readonly string SELECT_SHIFT_REPORTS_COLUMNS = @"SELECT  U.Id, 
                                                                                U.FirstName, 
                                                                                U.LastName, 
                                                                                PT.Id, 
                                                                                PT.Name, 
                                                                                SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END) 
                                                                        FROM    User U 
                                                                                INNER JOIN Document D ON D.UserId = U.Id
                                                                                INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                INNER JOIN Payment P ON P.DocumentId = D.Id
                                                                                INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId";

        /// <summary>
        /// Shared GROUP BY list. Callers append ", DT.StockDirection" right after it, so it must
        /// stay the last clause before that text.
        /// </summary>
        private static readonly string _GROUP_BY_SHIFT_REPORTS = @" GROUP   BY U.Id, U.FirstName, U.LastName, PT.Id, PT.Name ";

        /// <summary>
        /// Open-period totals per user and payment type, split further by StockDirection, so
        /// direction 2 and direction 1 amounts of the same type come as separate rows. ORDER BY
        /// StockDirection DESC puts direction 2 before 1 within a type. The WHERE text must come
        /// before the open-period fragment, which begins with AND.
        /// </summary>
        private static readonly string SELECT_OPEN_SALES_REPORTS_BY_DATE = SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 " + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, PT.Name, DT.StockDirection DESC";

        /// <summary>
        /// Builds per-report totals in two steps. The inner query joins each document to the Z
        /// report whose range contains it. It keeps payment type details only when the payment's
        /// ZReportId is this report; other payments collapse into type 0 with a NULL name and
        /// IsPaid 0, because a NULL ZReportId makes the comparison NULL and COALESCE turns that
        /// into 0. The outer query merges directions, so a 100 sale and a 20 refund paid in this
        /// report give one row of 80. Rows with IsPaid 1 sort first.
        /// </summary>
        private static readonly string SELECT_SALES_REPORTS_BY_Z_NUMBER = @"   SELECT UserId,
                                                                                      FirstName,
                                                                                      LastName,
                                                                                      PaymentTypeId,
                                                                                      PaymentTypeName,
                                                                                      SUM(Total) AS Total,
                                                                                      IsPaid
                                                                                    FROM (
                                                                                      SELECT
                                                                                        U.Id AS UserId,
                                                                                        U.FirstName,
                                                                                        U.LastName,
                                                                                        CASE WHEN P.ZReportId = Z.Id THEN PT.Id ELSE 0 END AS PaymentTypeId,
                                                                                        CASE WHEN P.ZReportId = Z.Id THEN PT.Name ELSE NULL END AS PaymentTypeName,
                                                                                        SUM(CASE WHEN DT.StockDirection = 1 THEN - P.Amount ELSE P.Amount END) AS Total,
                                                                                        COALESCE(P.ZReportId = Z.Id, 0) AS IsPaid, 
                                                                                        DT.StockDirection
                                                                                      FROM User U
                                                                                        INNER JOIN Document D ON D.UserId = U.Id
                                                                                        INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                        INNER JOIN Payment P ON P.DocumentId = D.Id
                                                                                        INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId
                                                                                        INNER JOIN ZReport Z ON D.Id BETWEEN Z.FromDocumentId AND Z.ToDocumentId
                                                                                      WHERE DT.DocumentCategoryId = 2 AND Z.Number = :Number AND DT.StockDirection <> 0
                                                                                      GROUP BY U.Id, U.FirstName, U.LastName, PT.Id, DT.StockDirection, IsPaid
                                                                                    ) AS T
                                                                                    GROUP BY UserId, FirstName, LastName, PaymentTypeId, PaymentTypeName, IsPaid
                                                                                    ORDER BY IsPaid DESC, UserId, PaymentTypeName, StockDirection DESC";

        /// <summary>
        /// Columns for collected credit payments. The user comes from the payment through P.UserId,
        /// not from the document, so amounts are credited to the user recorded on each payment. The
        /// amount sign follows the document's StockDirection.
        /// </summary>
        private static readonly string _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS = @"SELECT U.Id,
                                                                                            U.FirstName, 
                                                                                            U.LastName,  
                                                                                            PT.Id,
                                                                                            PT.Name,
                                                                                            SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END)
                                                                                    FROM    User U 
                                                                                            INNER JOIN Payment P ON P.UserId = U.Id
                                                                                            INNER JOIN Document D ON D.Id = P.DocumentId
                                                                                            INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                            INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId";

        /// <summary>
        /// Open-period version: payments not yet tied to any Z report on documents a Z report
        /// already covers. They are grouped per user, payment type and direction, and ordered like
        /// the open sales report.
        /// </summary>
        private static readonly string SELECT_OPEN_CREDIT_PAYMENTS_COLLECTED = _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS + " WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 " + _OPEN_PAYMENT_AND_LESS_THEN_LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, PT.Name, DT.StockDirection DESC";

        /// <summary>
        /// Keeps payments tied to the numbered Z report whose document Id lies below that report's
        /// FromDocumentId. These are payments assigned to this report for documents from earlier
        /// ranges. :Number is used twice and bound once.
        /// </summary>
        private static readonly string SELECT_CREDIT_PAYMENTS_COLLECTED_BY_Z_REPORT_NUMBER = _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS + " INNER JOIN ZReport Z ON Z.Id = P.ZReportId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND Z.Number=:Number AND P.DocumentId < (SELECT FromDocumentId FROM ZReport WHERE Number=:Number) " + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, PT.Name, DT.StockDirection DESC";

        /// <summary>
        /// Returns one row per document item and tax, with the tax amount and the item total after
        /// document discount, both signed. The LEFT JOINs keep items without tax; their tax columns
        /// are NULL. An item with two taxes repeats its total on both rows, and DI.Id in the first
        /// column identifies such rows. Nothing is aggregated in SQL.
        /// </summary>
        private static readonly string _SELECT_OPEN_TAX_REPORTS = @" SELECT DI.Id,
                                                                            T.Id,
                                                                            T.Name,
                                                                            T.Rate,
                                                                            T.IsFixed,
                                                                            CASE WHEN DT.StockDirection=1 THEN -DIT.Amount ELSE DIT.Amount END,
                                                                            CASE WHEN DT.StockDirection=1 THEN -DI.TotalAfterDocumentDiscount ELSE DI.TotalAfterDocumentDiscount END
                                                                    FROM    Document D INNER JOIN
                                                                            DocumentItem DI ON DI.DocumentId = D.Id INNER JOIN
                                                                            DocumentType DT ON DT.Id = D.DocumentTypeId LEFT JOIN
                                                                            DocumentItemTax DIT ON DIT.DocumentItemId = DI.Id LEFT JOIN
                                                                            Tax T ON T.Id = DIT.TaxId
                                                                    WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 ";

        /// <summary>
        /// Appends the open-period fragment to the tax base query.
        /// </summary>
        private static readonly string SELECT_OPEN_TAX_REPORTS = _SELECT_OPEN_TAX_REPORTS + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART;

        /// <summary>
        /// Reuses the same base with the Z-report range, so both tax variants return identical
        /// columns.
        /// </summary>
        private static readonly string SELECT_TAX_REPORTS_BY_Z_REPORT_NUMBER = _SELECT_OPEN_TAX_REPORTS + _Z_REPORT_DOCUMENT_RANGE;

        /// <summary>
        /// Returns signed quantities per product and group name for the open period only, as the
        /// filter after the last Z report shows; the query takes no :Number parameter. Grouping by
        /// names merges products or groups that share a name, and ungrouped products get a NULL
        /// group.
        /// </summary>
        private static readonly string SELECT_SOLD_ITEMS_FOR_Z_REPORT = @"  SELECT  P.Name AS Product, 
                                                                                    G.Name AS ProductGroup, 
                                                                                    SUM(CASE WHEN DT.StockDirection=1 THEN -DI.Quantity ELSE DI.Quantity END) AS Quantity
                                                                            FROM    Product P 
                                                                                    INNER JOIN DocumentItem DI ON DI.ProductId = P.Id
                                                                                    INNER JOIN Document D ON D.Id = DI.DocumentId
                                                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                                                    LEFT JOIN ProductGroup G ON P.ProductGroupId = G.Id
                                                                            WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport)         
                                                                            GROUP BY P.Name, G.Name";

        /// <summary>
        /// Template with {0} and {1} for range clauses on its document-level and item-level parts.
        /// With DiscountType 0, Discount is read as a percent and the pre-discount amount is
        /// rebuilt: Total 90 at 10 gives 90 / ((100 - 10) / 100) - 90 = 10. A 100 percent discount
        /// uses price times quantity instead, since the formula would divide by zero. Other types
        /// add Discount as is. ROUND(100,2) yields a real, avoiding integer division.
        /// </summary>
        private static readonly string _SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE = @"SELECT SUM(TotalDiscount) AS TotalDiscount FROM 
                                                                                 (
                                                                                    SELECT CASE WHEN DT.StockDirection=1 THEN ROUND(-1,2) ELSE ROUND(1,2) END * 
                                                                                           CASE WHEN D.DiscountType = 0 THEN 
                                                                                                CASE WHEN D.Discount = 100 THEN 
                                                                                                (
                                                                                                    SELECT SUM(DI.Price * DI.Quantity) FROM DocumentItem DI WHERE DI.DocumentId = D.Id
                                                                                                )
                                                                                                ELSE (D.Total / ((ROUND(100,2) - D.Discount) / ROUND(100,2))) - D.Total END 
                                                                                           ELSE D.Discount END AS TotalDiscount  
                                                                                    FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId 
                                                                                    WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 {0} AND D.Discount > 0
                                                                                    UNION ALL
                                                                                    SELECT CASE WHEN DT.StockDirection=1 THEN ROUND(-1,2) ELSE ROUND(1,2) END *
                                                                                            CASE WHEN DI.DiscountType = 0 THEN  
                                                                                                 CASE WHEN DI.Discount = 100 THEN 
                                                                                                    (DI.Price * DI.Quantity)
                                                                                                ELSE  
                                                                                                    (DI.Total / ((ROUND(100,2) - DI.Discount) / ROUND(100,2))) - DI.Total END
                                                                                            ELSE DI.Discount END AS TotalDiscount 
                                                                                    FROM DocumentItem DI INNER JOIN Document D ON D.Id = DI.DocumentId INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId 
                                                                                    WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 {1} AND DI.Discount > 0
                                                                                 )";

        /// <summary>
        /// Fills both placeholders with the open-period fragment once, during static
        /// initialization. The template contains no other braces, so no escaping is needed.
        /// </summary>
        private static readonly string SELECT_OPEN_DISCOUNTS_GRANTED = string.Format(_SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE, _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART, _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART);

        /// <summary>
        /// Fills both placeholders with the Z-report range, so the final SQL uses :Number four
        /// times, all bound from one parameter.
        /// </summary>
        private static readonly string SELECT_DISCOUNTS_GRANTED_BY_Z_REPORT_NUMBER = string.Format(_SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE, _Z_REPORT_DOCUMENT_RANGE, _Z_REPORT_DOCUMENT_RANGE);

        /// <summary>
        /// Shared by the open and Z-report sales reports and both credit payment queries, which all
        /// produce the same six leading columns.
        /// </summary>
        static readonly RowMappers.ShiftReportDataExtractor shiftReportExtractor = new RowMappers.ShiftReportDataExtractor();
        /// <summary>
        /// Shared by the open and Z-report tax queries, which return identical per-item-per-tax
        /// rows.
        /// </summary>
        static readonly TaxReportExtractor taxReportExtractor = new TaxReportExtractor();
        /// <summary>
        /// Used only by GetSoldItemsReport.
        /// </summary>
        static readonly SoldItemRowMapper soldItemRowMapper = new SoldItemRowMapper();
        

        /// <summary>
        /// Counts direction 1 documents after the last Z report.
        /// </summary>
        internal int GetOpenRefundsCount()
        {
            // COUNT(*) arrives from SQLite as a 64-bit integer, so it is read as long and then
            // narrowed to int.
            return (int)Get<long>(SELECT_OPEN_REFUND_COUNT);
        }

        /// <summary>
        /// Counts direction 1 documents inside the given Z report's inclusive range; an unknown
        /// report number gives 0.
        /// </summary>
        internal int GetRefundsCountForZReport(int zReportNumber)
        {
            return (int)Get<long>(SELECT_REFUND_COUNT_BY_Z_REPORT, SQLiteQueryParameter.Single("Number", zReportNumber));
        }

        /// <summary>
        /// Counts direction 2 documents after the last Z report.
        /// </summary>
        internal int GetOpenSalesCount()
        {
            return (int)Get<long>(SELECT_OPEN_SALES_COUNT);
        }

        /// <summary>
        /// Counts direction 2 documents inside the given Z report's inclusive range.
        /// </summary>
        internal int GetSalesCountForZReport(int zReportNumber)
        {
            return (int)Get<long>(SELECT_SALES_COUNT_BY_Z_REPORT, SQLiteQueryParameter.Single("Number", zReportNumber));
        }

        /// <summary>
        /// Returns the Number of the open direction 2 document with the highest Id, as text.
        /// </summary>
        internal string GetMaxOpenDocumentNumber()
        {
            return Get<string>(SELECT_LAST_OPEN_SALE_IN_DAY);
        }

        /// <summary>
        /// Returns the Number of the highest-Id direction 2 document within the given Z report.
        /// </summary>
        internal string GetMaxDocumentNumberForZReport(int zReportNumber)
        {
            return Get<string>(SELECT_LAST_SALE_IN_Z_REPORT, SQLiteQueryParameter.Single("Number", zReportNumber));
        }
       
        /// <summary>
        /// Returns the Number of the open direction 2 document with the lowest Id.
        /// </summary>
        internal string GetMinOpenDocumentNumber()
        {
            return Get<string>(SELECT_FIRST_OPEN_SALE_IN_DAY);
        }

        /// <summary>
        /// Returns the Number of the lowest-Id direction 2 document within the given Z report.
        /// </summary>
        internal string GetMinDocumentNumberForZReport(int zReportNumber)
        {
            return Get<string>(SELECT_FIRST_SALE_IN_Z_REPORT, SQLiteQueryParameter.Single("Number", zReportNumber));
        }

        /// <summary>
        /// Takes no parameters because the open period is defined entirely by the ZReport table.
        /// </summary>
        internal IEnumerable<ShiftReport> GetOpenSalesReport()
        {            
            return GetList<ShiftReport>(SELECT_OPEN_SALES_REPORTS_BY_DATE, shiftReportExtractor);
        }

        /// <summary>
        /// Covers payments on already reported documents that have not yet been attached to a Z
        /// report.
        /// </summary>
        internal IEnumerable<ShiftReport> GetOpenCollectedCreditPayments()
        {
            return GetList<ShiftReport>(SELECT_OPEN_CREDIT_PAYMENTS_COLLECTED, shiftReportExtractor);
        }

        /// <summary>
        /// Binds :Number once; it is used both in the join filter and in the FromDocumentId
        /// subquery.
        /// </summary>
        internal IEnumerable<ShiftReport> GetCollectedCreditPayments(int zReportNumber)
        {
            return GetList<ShiftReport>(SELECT_CREDIT_PAYMENTS_COLLECTED_BY_Z_REPORT_NUMBER, SQLiteQueryParameter.Single("Number", zReportNumber), shiftReportExtractor);
        }

        internal IEnumerable<ShiftReport> GetSalesReportForZReport(int zReportNumber)
        {
            // Rows come back with IsPaid 1 first, and payments of other reports appear under
            // payment type 0.
            return GetList<ShiftReport>(SELECT_SALES_REPORTS_BY_Z_NUMBER, SQLiteQueryParameter.Single("Number", zReportNumber), shiftReportExtractor);
        }

        /// <summary>
        /// Yields one entry per item and tax row of open documents.
        /// </summary>
        internal IEnumerable<Brinevex.Pos.Core.Models.Reporting.TaxReport> GetOpenTaxReports()
        {
            return GetList(SELECT_OPEN_TAX_REPORTS, taxReportExtractor);
        }

        /// <summary>
        /// Returns the same shape as GetOpenTaxReports, limited to the given Z report's document
        /// range.
        /// </summary>
        internal IEnumerable<Brinevex.Pos.Core.Models.Reporting.TaxReport> GetTaxReportsForZReport(int zReportNumber)
        {
            return GetList(SELECT_TAX_REPORTS_BY_Z_REPORT_NUMBER, SQLiteQueryParameter.Single("Number", zReportNumber), taxReportExtractor);
        }

        /// <summary>
        /// Always covers the open period; no Z report number is accepted.
        /// </summary>
        internal IEnumerable<Brinevex.Pos.Core.Models.Reporting.SoldItem> GetSoldItemsReport()
        {
            return GetList(SELECT_SOLD_ITEMS_FOR_Z_REPORT, soldItemRowMapper);
        }

        internal decimal GetOpenDiscountsGranted()
        {            
            // Reads the scalar as object, since the sum may come back as an integer or a real
            // depending on the rows, and then converts it to decimal.
            return Convert.ToDecimal(Get<object>(SELECT_OPEN_DISCOUNTS_GRANTED));
        }

        internal decimal GetDiscountsGrantedForZReport(int zReportNumber)
        {         
            // Same conversion as the open variant, with both range placeholders bound by one
            // :Number.
            return Convert.ToDecimal(Get<object>(SELECT_DISCOUNTS_GRANTED_BY_Z_REPORT_NUMBER, SQLiteQueryParameter.Single("Number", zReportNumber)));
        }
    }
}

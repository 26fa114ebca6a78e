using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Networking.Data.RowMappers.Reporting;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Collections.Generic;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Holds no per-instance state of its own. Every method hands one static SQL batch, its named
    /// parameters and, for lists, a shared mapper or extractor to the inherited Get or GetList, and
    /// returns that call's result directly.
    /// </summary>
    public class ReportingRepository : Repository
    {
        /// <summary>
        /// Fields in this single declaration initialise in textual order, and the composed queries
        /// concatenate or string.Format fragments declared above them. Moving a composed field
        /// above a fragment it uses would read null, which C# concatenates as an empty string,
        /// silently dropping that filter from the SQL. The sales sums subtract documents whose
        /// StockDirection is 1 and add other nonzero directions, and they exclude StockDirection 0
        /// entirely. So a 100 document of direction 2 and a 30 document of direction 1 net to 70.
        /// </summary>
        private static readonly string
            SELECT_MONTHLY_SALES = @"SELECT DATEPART(MONTH, D.Date) AS Category, SUM(CASE WHEN DT.StockDirection=1 THEN -D.Total ELSE D.Total END) AS Value 
                                                                FROM Document AS D INNER JOIN DocumentType DT ON D.DocumentTypeId=DT.Id 
                                                                WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.Date BETWEEN @Start AND @End GROUP BY DATEPART(MONTH, D.Date)",
            SELECT_HOURLY_SALES = "SELECT DATEPART(HOUR, D.DateCreated) AS Category, SUM(CASE WHEN DT.StockDirection=1 THEN -D.Total ELSE D.Total END) AS Value FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.Date BETWEEN @Start AND @End GROUP BY DATEPART(HOUR, D.DateCreated)",
            SELECT_HOURLY_SALES_COUNT = "SELECT DATEPART(HOUR, D.DateCreated) AS Category, COUNT(*) AS Value FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.Date BETWEEN @Start AND @End GROUP BY DATEPART(HOUR, D.DateCreated)",

            SELECT_TOP_PRODUCTS = @" SELECT  TOP (@Limit) P.Name, 
                                                                        SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) AS Total 
                                                                FROM    Product P INNER JOIN 
                                                                        DocumentItem D ON D.ProductId = P.Id INNER JOIN 
                                                                        Document H ON D.DocumentId = H.Id INNER JOIN 
                                                                        DocumentType DT ON DT.Id = H.DocumentTypeId 
                                                                WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND H.Date BETWEEN @Start AND @End
                                                                GROUP   BY P.Id, P.Name 
                                                                ORDER   BY SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) DESC",
            SELECT_TOP_GROUPS = @"   SELECT  G.Name, 
                                                                        SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) AS Total 
                                                                FROM    Product P LEFT JOIN 
                                                                        ProductGroup G ON G.Id = P.ProductGroupId INNER JOIN
                                                                        DocumentItem D ON D.ProductId = P.Id INNER JOIN 
                                                                        DocumentItemPriceView AS [IP] ON IP.DocumentItemId = D.Id INNER JOIN
                                                                        Document H ON D.DocumentId = H.Id INNER JOIN 
                                                                        DocumentType DT ON DT.Id = H.DocumentTypeId 
                                                                WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND H.Date BETWEEN @Start AND @End
                                                                GROUP   BY G.Name
                                                                ORDER   BY SUM(D.TotalAfterDocumentDiscount * (CASE WHEN DT.StockDirection=1 THEN -1.0000 ELSE 1.0000 END)) DESC",
            SELECT_TOP_CUSTOMERS = @"SELECT  TOP 5 
                                                                        C.Name,
                                                                        SUM(CASE WHEN DT.StockDirection = 1 THEN -H.Total ELSE H.Total END)
                                                                FROM    Document H
                                                                        INNER JOIN DocumentType DT ON DT.Id = H.DocumentTypeId
                                                                        INNER JOIN Customer C ON C.Id = H.CustomerId
                                                                WHERE   DT.DocumentCategoryId = 2
                                                                        AND DT.StockDirection <> 0
                                                                        AND H.Date BETWEEN @Start AND @End
                                                                GROUP   BY C.Id, C.Name
                                                                ORDER   BY SUM(CASE WHEN DT.StockDirection = 1 THEN -H.Total ELSE H.Total END) DESC",
            _FROM_AND_TO_VARIABLES_DECLARATION_FROM_ZREPORT = " DECLARE @From INT, @To INT; SELECT @From = FromDocumentId, @To = ToDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number; ",
            _FROM_VARIABLE_DECLARATION_FROM_ZREPORT = "DECLARE @From INT; SELECT @From = COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId; ",
            _ID_VARIABLE_DECLARATION_FROM_ZREPORT = "DECLARE @Id INT; SELECT @Id = Id FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number; ",
            _ID_AND_FROM_VARIABLE_DECLARATION_FROM_ZREPORT = "DECLARE @Id INT, @From INT; SELECT @Id = Id, @From = FromDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number; ",
            _Z_REPORT_DOCUMENT_RANGE = " AND D.CashRegisterId=@CashRegisterId AND D.Id >= @From AND D.Id <= @To ",
            _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART = " AND D.CashRegisterId=@CashRegisterId AND D.Id > @From ",
            _SELECT_SALES_COUNT = "SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 ",
            SELECT_OPEN_SALES_COUNT = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + _SELECT_SALES_COUNT + " AND D.CashRegisterId=@CashRegisterId AND D.Id > @From",
            SELECT_SALES_COUNT_BY_Z_REPORT = _FROM_AND_TO_VARIABLES_DECLARATION_FROM_ZREPORT + _SELECT_SALES_COUNT + _Z_REPORT_DOCUMENT_RANGE,

            _SELECT_REFUND_COUNT = "SELECT COUNT(*) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 1 ",
            SELECT_OPEN_REFUND_COUNT = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + _SELECT_REFUND_COUNT + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART,
            SELECT_REFUND_COUNT_BY_Z_REPORT = _FROM_AND_TO_VARIABLES_DECLARATION_FROM_ZREPORT + _SELECT_REFUND_COUNT + _Z_REPORT_DOCUMENT_RANGE,

            SELECT_FIRST_OPEN_SALE_IN_DAY = "SELECT Number FROM Document WHERE Id = (SELECT MIN(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.CashRegisterId=@CashRegisterId AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId))",
            SELECT_LAST_OPEN_SALE_IN_DAY = "SELECT Number FROM Document WHERE Id = (SELECT MAX(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.CashRegisterId=@CashRegisterId AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId))",
            SELECT_FIRST_SALE_IN_Z_REPORT = "SELECT Number FROM Document WHERE Id = (SELECT MIN(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.CashRegisterId=@CashRegisterId AND D.Id >= (SELECT FromDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number) AND D.Id <= (SELECT ToDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number))",
            SELECT_LAST_SALE_IN_Z_REPORT = "SELECT Number FROM Document WHERE Id = (SELECT MAX(D.Id) FROM Document D INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection = 2 AND D.CashRegisterId=@CashRegisterId AND D.Id >= (SELECT FromDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number) AND D.Id <= (SELECT ToDocumentId FROM ZReport WHERE CashRegisterId=@CashRegisterId AND  Number=@Number))",

            SELECT_SHIFT_REPORTS_COLUMNS = @"SELECT  U.Id, 
                                                                                U.FirstName, 
                                                                                U.LastName, 
                                                                                PT.Id, 
                                                                                PT.Name, 
                                                                                SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END) 
                                                                        FROM    [User] U 
                                                                                INNER JOIN Document D ON D.UserId = U.Id
                                                                                INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                INNER JOIN Payment P ON P.DocumentId = D.Id
                                                                                INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId",
            _GROUP_BY_SHIFT_REPORTS = " GROUP   BY U.Id, U.FirstName, U.LastName, PT.Id, PT.Name ",
            SELECT_OPEN_SALES_REPORTS_BY_DATE = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + SELECT_SHIFT_REPORTS_COLUMNS + " WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 " + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, Pt.Name, DT.StockDirection DESC",
            SELECT_SALES_REPORTS_BY_Z_NUMBER = _ID_VARIABLE_DECLARATION_FROM_ZREPORT + @"SELECT UserId,
                                                                                FirstName,
                                                                                LastName,
                                                                                PaymentTypeId,
                                                                                PaymentTypeName,
                                                                                SUM(Total) AS Total
                                                                            FROM (
                                                                                SELECT
                                                                                    U.Id AS UserId,
                                                                                    U.FirstName,
                                                                                    U.LastName,
                                                                                    CASE WHEN P.ZReportId = Z.Id THEN PT.Id ELSE 0 END AS PaymentTypeId,
                                                                                    CASE WHEN P.ZReportId = Z.Id THEN PT.Name ELSE NULL END AS PaymentTypeName,
                                                                                    CASE WHEN DT.StockDirection = 1 THEN - P.Amount ELSE P.Amount END AS Total,
                                                                                    CASE WHEN P.ZReportId = Z.Id THEN 1 ELSE 0 END AS IsPaid
                                                                                FROM [User] U
                                                                                    INNER JOIN Document D ON D.UserId = U.Id
                                                                                    INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                    INNER JOIN Payment P ON P.DocumentId = D.Id
                                                                                    INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId
                                                                                    INNER JOIN ZReport Z ON D.CashRegisterId = Z.CashRegisterId AND D.Id BETWEEN Z.FromDocumentId AND Z.ToDocumentId
                                                                                WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND Z.Id = @Id
                                                                            ) AS T
                                                                            GROUP BY UserId, FirstName, LastName, PaymentTypeId, PaymentTypeName, IsPaid
                                                                            ORDER BY IsPaid DESC, UserId, PaymentTypeName",
            _SELECT_OPEN_TAX_REPORTS = @" SELECT DI.Id,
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
                                                                    WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 ",
            SELECT_OPEN_TAX_REPORTS = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + _SELECT_OPEN_TAX_REPORTS + _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART,
            SELECT_TAX_REPORTS_BY_Z_REPORT_NUMBER = _FROM_AND_TO_VARIABLES_DECLARATION_FROM_ZREPORT + _SELECT_OPEN_TAX_REPORTS + _Z_REPORT_DOCUMENT_RANGE,

            SELECT_SOLD_ITEMS_FOR_Z_REPORT = @"  SELECT  P.Name AS Product, 
                                                                                    G.Name AS ProductGroup, 
                                                                                    SUM(CASE WHEN DT.StockDirection=1 THEN -DI.Quantity ELSE DI.Quantity END) AS Quantity
                                                                            FROM    Product P 
                                                                                    INNER JOIN DocumentItem DI ON DI.ProductId = P.Id
                                                                                    INNER JOIN Document D ON D.Id = DI.DocumentId
                                                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                                                    LEFT JOIN ProductGroup G ON P.ProductGroupId = G.Id
                                                                            WHERE   DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.CashRegisterId=@CashRegisterId AND D.Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId)         
                                                                            GROUP BY P.Name, G.Name",

            _SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE = @"SELECT COALESCE(SUM(T.TotalDiscount), 0) AS TotalDiscount FROM 
                                                                                 (
                                                                                    SELECT CASE WHEN DT.StockDirection=1 THEN ROUND(-1,2) ELSE ROUND(1,2) END * 
                                                                                        CASE WHEN D.DiscountType = 0 THEN 
                                                                                            CASE WHEN D.Discount = 100 THEN 
                                                                                            (
			                                                                                    SELECT SUM(DI.Price * DI.Quantity) FROM DocumentItem DI WHERE DI.DocumentId = D.Id
		                                                                                    ) 
                                                                                            ELSE 
                                                                                                (D.Total / ((ROUND(100,2) - D.Discount) / ROUND(100,2))) - D.Total END 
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
                                                                                 ) AS T ",

            SELECT_OPEN_DISCOUNTS_GRANTED = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + string.Format(_SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE, _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART, _LAST_Z_NUMBER_MAX_DOC_WHERE_CLAUSE_PART),
            SELECT_DISCOUNTS_GRANTED_BY_Z_REPORT_NUMBER = _FROM_AND_TO_VARIABLES_DECLARATION_FROM_ZREPORT + string.Format(_SELECT_OPEN_DISCOUNTS_GRANTED_COLUMNS_TEMPLATE, _Z_REPORT_DOCUMENT_RANGE, _Z_REPORT_DOCUMENT_RANGE),

            SELECT_OUTSTANDING_BALANCE_FOR_CUSTOMER = @" SELECT  COALESCE(SUM((CASE WHEN P.Id IS NULL THEN D.Total WHEN PT.MarkAsPaid = 0 THEN P.Amount ELSE 0 END) * (CASE WHEN DT.StockDirection=1 THEN -1.00 ELSE 1.00 END)), 0)
                                                                                    FROM    Document D 
                                                                                            INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                                                            INNER JOIN Customer C ON C.Id = D.CustomerId
                                                                                            LEFT JOIN Payment P ON P.DocumentId = D.Id
                                                                                            LEFT JOIN PaymentType PT ON P.PaymentTypeId = PT.Id
                                                                                    WHERE   DT.DocumentCategoryId = 2 
                                                                                            AND DT.StockDirection > 0 
                                                                                            AND D.PaidStatus=1
                                                                                            AND D.CustomerId = @CustomerId",

            _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS = @"SELECT U.Id,
                                                                                            U.FirstName, 
                                                                                            U.LastName,  
                                                                                            PT.Id,
                                                                                            PT.Name,
                                                                                            SUM(CASE WHEN DT.StockDirection=1 THEN -P.Amount ELSE P.Amount END)
                                                                                    FROM    [User] U 
                                                                                            INNER JOIN Payment P ON P.UserId = U.Id
                                                                                            INNER JOIN Document D ON D.Id = P.DocumentId
                                                                                            INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id
                                                                                            INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId ",
            SELECT_OPEN_CREDIT_PAYMENTS_COLLECTED = _FROM_VARIABLE_DECLARATION_FROM_ZREPORT + _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS + " WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND D.CashRegisterId = @CashRegisterId AND D.Id <= @From AND P.ZReportId IS NULL " + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, PT.Name, DT.StockDirection DESC",
            SELECT_CREDIT_PAYMENTS_COLLECTED_BY_Z_REPORT_NUMBER = _ID_AND_FROM_VARIABLE_DECLARATION_FROM_ZREPORT + _SELECT_CREDIT_PAYMENTS_COLLECTED_COLUMNS + " WHERE DT.DocumentCategoryId = 2 AND DT.StockDirection <> 0 AND P.ZReportId = @Id AND P.DocumentId < @From " + _GROUP_BY_SHIFT_REPORTS + ", DT.StockDirection ORDER BY U.Id, PT.Name, DT.StockDirection DESC";

        /// <summary>
        /// Used only by GetMonthlySales. Being static readonly, this single instance serves every
        /// call on every repository instance.
        /// </summary>
        private static readonly MonthlyChartItemRowMapper monthlyChartItemRowMapper = new MonthlyChartItemRowMapper();
        /// <summary>
        /// Shared by the hourly, top-product and top-customer charts, whose queries each return
        /// exactly two columns: a label or hour first, then a numeric total or count.
        /// </summary>
        private static readonly ChartItemRowMapper chartItemRowMapper = new ChartItemRowMapper();
        /// <summary>
        /// Used only for the top-groups chart, whose first column can be null because ProductGroup
        /// is LEFT JOINed and products without a group land in one null-named row.
        /// </summary>
        private static readonly ProductGroupsChartItemRowMapper productGroupChartItemRowMapper = new ProductGroupsChartItemRowMapper();
        /// <summary>
        /// Shared by both sales-report methods and both credit-payment methods. Their queries all
        /// return user id, first name, last name, payment type id, payment type name and a signed
        /// amount, in that column order.
        /// </summary>
        private static readonly ShiftReportDataExtractor shiftReportExtractor = new ShiftReportDataExtractor();
        /// <summary>
        /// Shared by the open and Z-report tax queries, which both expand from the same column list
        /// and so return identical row shapes.
        /// </summary>
        private static readonly TaxReportExtractor taxReportExtractor = new TaxReportExtractor();
        /// <summary>
        /// Used only by GetSoldItemsReport.
        /// </summary>
        private static readonly SoldItemRowMapper soldItemRowMapper = new SoldItemRowMapper();


        /// <summary>
        /// Covers one calendar year. new DateTime throws ArgumentOutOfRangeException for a year
        /// outside 1 to 9999 before any query runs.
        /// </summary>
        public IEnumerable<ChartItem> GetMonthlySales(int year)
        {
            // Rows come back grouped by month number 1 to 12 of Document.Date. A month with no
            // qualifying documents produces no row at all rather than a zero, so callers filling a
            // twelve-slot chart must supply the gaps.
            return GetList<ChartItem>(SELECT_MONTHLY_SALES,
                new[] { new QueryParameter("Start", new DateTime(year, 1, 1)), new QueryParameter("End", new DateTime(year, 12, 31)) }, monthlyChartItemRowMapper);
        }

        /// <summary>
        /// Both bounds are inclusive because the query uses BETWEEN.
        /// </summary>
        public IEnumerable<ChartItem> GetHourlySales(DateTime start, DateTime end)
        {
            // Buckets by the hour (0 to 23) of DateCreated while the range filter applies to Date,
            // so a document is placed by its creation time even when its Date differs. Hours with
            // no documents are absent from the result.
            return GetList<ChartItem>(SELECT_HOURLY_SALES, new[] { new QueryParameter("Start", start), new QueryParameter("End", end) }, chartItemRowMapper);
        }

        /// <summary>
        /// Unlike GetHourlySales this does not net directions: only StockDirection 2 documents are
        /// counted, and StockDirection 1 documents are ignored rather than subtracted.
        /// </summary>
        public IEnumerable<ChartItem> GetHourlySalesCount(DateTime start, DateTime end)
        {
            // Three direction-2 documents created within the same hour give that hour a Value of
            // 3. The same ChartItem mapper is reused, so Value carries a count here, not money.
            return GetList<ChartItem>(SELECT_HOURLY_SALES_COUNT, new[] { new QueryParameter("Start", start), new QueryParameter("End", end) }, chartItemRowMapper);
        }

        public IEnumerable<ChartItem> GetTopSellingProducts(DateTime start, DateTime end, int limit)
        {
            // Totals are the sum of each item's TotalAfterDocumentDiscount, multiplied by -1 for
            // StockDirection 1. Grouping by both P.Id and P.Name keeps two products that share a
            // name as separate rows, and the largest net total comes first.
            return GetList<ChartItem>(SELECT_TOP_PRODUCTS,
                new[] { new QueryParameter("Start", start), new QueryParameter("End", end), new QueryParameter("Limit", limit) }, chartItemRowMapper);
        }
        /// <summary>
        /// No TOP clause, so every group with qualifying sales is returned, ordered by descending
        /// net total. Grouping is by G.Name alone, so every ungrouped product is summed into one
        /// row with a null name.
        /// </summary>
        public IEnumerable<ChartItem> GetTopSellingGroups(DateTime start, DateTime end)
        {
            return GetList<ChartItem>(SELECT_TOP_GROUPS,
                new[] { new QueryParameter("Start", start), new QueryParameter("End", end) }, productGroupChartItemRowMapper);
        }

        /// <summary>
        /// Gets 5 top customers.
        /// </summary>
        public IEnumerable<ChartItem> GetTopCustomers(DateTime start, DateTime end)
        {
            // The number of rows is fixed at five by TOP 5 in the SQL. Totals use the document
            // header Total, not item totals. The INNER JOIN to Customer drops documents without a
            // customer, and grouping by C.Id keeps same-named customers apart.
            return GetList<ChartItem>(SELECT_TOP_CUSTOMERS,
                new[] { new QueryParameter("Start", start), new QueryParameter("End", end) }, chartItemRowMapper);
        }

        #region OPEN

        /// <summary>
        /// The open period is recomputed on every call from the ZReport table, so the result
        /// changes as soon as a new ZReport row for the register is written.
        /// </summary>
        internal int GetOpenRefundsCount(object cashRegisterId)
        {
            // Counts StockDirection 1 documents of the register with Id above @From. If the
            // register's ZReport rows end at 120 and 250, @From is 250 and documents 251 onward
            // are counted. With no ZReport rows COALESCE gives 0, so all of the register's
            // documents count.
            return Get<int>(SELECT_OPEN_REFUND_COUNT, QueryParameter.Single("CashRegisterId", cashRegisterId));
        }

        /// <summary>
        /// Counts StockDirection 1 documents inside one closed Z report's document range.
        /// </summary>
        internal int GetRefundsCountForZReport(object cashRegisterId, int zReportNumber)
        {
            // @From and @To come from the ZReport row matching register and number, and the range
            // is inclusive at both ends. If no row matches, SELECT leaves both variables NULL,
            // every comparison with them is unknown, and the count is 0.
            return Get<int>(SELECT_REFUND_COUNT_BY_Z_REPORT, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) });
        }
        /// <summary>
        /// The open-period counterpart of GetSalesCountForZReport, counting only StockDirection 2
        /// documents.
        /// </summary>
        internal int GetOpenSalesCount(object cashRegisterId)
        {
            // The register and Id filter is spelled out inline here but is text-identical to the
            // fragment the open refund count uses, so both counts cover the same documents.
            return Get<int>(SELECT_OPEN_SALES_COUNT, QueryParameter.Single("CashRegisterId", cashRegisterId));
        }

        /// <summary>
        /// Counts StockDirection 2 documents inside one Z report's inclusive range. It returns 0
        /// when no ZReport row has that register and number.
        /// </summary>
        internal int GetSalesCountForZReport(object cashRegisterId, int zReportNumber)
        {
            // Same prelude and range fragment as the refund count, so sales and refunds for a Z
            // number are counted over exactly the same documents.
            return Get<int>(SELECT_SALES_COUNT_BY_Z_REPORT, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) });
        }

        internal string GetMaxOpenDocumentNumber(object cashRegisterId)
        {
            // "Max" means the document with the highest Id among open StockDirection 2 documents.
            // The returned Number is read from that row, not found by comparing Number values.
            return Get<string>(SELECT_LAST_OPEN_SALE_IN_DAY, QueryParameter.Single("CashRegisterId", cashRegisterId));
        }

        /// <summary>
        /// Reads the ZReport row twice, once for each bound, both matched on register and number.
        /// </summary>
        internal string GetMaxDocumentNumberForZReport(object cashRegisterId, int zReportNumber)
        {
            return Get<string>(SELECT_LAST_SALE_IN_Z_REPORT, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) });
        }

        /// <summary>
        /// The counterpart of GetMaxOpenDocumentNumber, using MIN(Id): the first-inserted open
        /// StockDirection 2 document supplies the Number.
        /// </summary>
        internal string GetMinOpenDocumentNumber(object cashRegisterId)
        {
            // Documents of other directions are ignored even when they have a lower Id, so the
            // result is the first sale-direction document in the period.
            return Get<string>(SELECT_FIRST_OPEN_SALE_IN_DAY, QueryParameter.Single("CashRegisterId", cashRegisterId));
        }

        /// <summary>
        /// The counterpart of GetMaxDocumentNumberForZReport, taking MIN(Id) within the same
        /// inclusive range.
        /// </summary>
        internal string GetMinDocumentNumberForZReport(object cashRegisterId, int zReportNumber)
        {
            // Uses the same bounds and StockDirection filter as the Max variant, so with a single
            // qualifying document both return the same Number.
            return Get<string>(SELECT_FIRST_SALE_IN_Z_REPORT, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) });
        }

        /// <summary>
        /// Returns an item containing information about document payments by cash, card, check, voucher and credit for each user.
        /// </summary>
        internal IEnumerable<ShiftReport> GetOpenSalesReport(object cashRegisterId)
        {
            // Groups by user, payment type and StockDirection, so one user and payment type can
            // give two rows: a positive direction-2 row and a negated direction-1 row, with the
            // higher direction first. Payments are attributed to the document's UserId, and only
            // open-period documents of the register count.
            return GetList<ShiftReport>(SELECT_OPEN_SALES_REPORTS_BY_DATE, QueryParameter.Single("CashRegisterId", cashRegisterId), shiftReportExtractor);
        }

        /// <summary>
        /// Returns an item containing information about document payments by cash, card, check, voucher and credit for each user.
        /// </summary>
        internal IEnumerable<ShiftReport> GetSalesReportForZReport(object cashRegisterId, int zReportNumber)
        {
            // The inner query joins each document to the ZReport whose range contains it,
            // restricted to Z.Id = @Id. A payment whose ZReportId equals that Id keeps its type
            // and sets IsPaid 1. Any other payment on those documents gets type 0, a null name and
            // IsPaid 0, so per user all such payments merge into one row. IsPaid DESC lists the
            // typed rows first. @CashRegisterId only serves to find @Id.
            return GetList<ShiftReport>(SELECT_SALES_REPORTS_BY_Z_NUMBER, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) }, shiftReportExtractor);
        }

        /// <summary>
        /// Returns a list of taxes paid by item.
        /// </summary>     
        internal IEnumerable<TaxReport> GetOpenTaxReports(object cashRegisterId)
        {
            // Produces one row per item and tax. The LEFT JOINs keep items with no tax, giving
            // null tax columns and a null amount. An item carrying two taxes appears twice, with
            // the same leading DI.Id and the same item total. Amounts and totals are negated for
            // StockDirection 1.
            return GetList<TaxReport>(SELECT_OPEN_TAX_REPORTS, QueryParameter.Single("CashRegisterId", cashRegisterId), taxReportExtractor);
        }

        /// <summary>
        /// Returns a list of taxes paid by item for specific Z report.
        /// </summary>     
        internal IEnumerable<TaxReport> GetTaxReportsForZReport(object cashRegisterId, int zReportNumber)
        {
            // Same columns and signs as the open tax query, bounded by the Z report's inclusive
            // document range instead of the open period.
            return GetList<TaxReport>(SELECT_TAX_REPORTS_BY_Z_REPORT_NUMBER, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) }, taxReportExtractor);
        }

        /// <summary>
        /// Returns information extracted from from sold items for given cash register from current day, according to Z report details.
        /// As result, we get sold item details and total quantity in selected period.
        /// </summary>
        internal IEnumerable<SoldItem> GetSoldItemsReport(object cashRegisterId)
        {
            // Covers the open period only, using an inline ZReport subquery. Quantities are summed
            // per product name and group name, with StockDirection 1 quantities subtracted, so
            // selling 5 and taking back 2 leaves 3.
            return GetList<SoldItem>(SELECT_SOLD_ITEMS_FOR_Z_REPORT, QueryParameter.Single("CashRegisterId", cashRegisterId), soldItemRowMapper);
        }

        #endregion

        #region Z Report open

        /// <summary>
        /// Gets discounts granted for z report period.
        /// </summary>     
        internal decimal GetOpenDiscountsGranted(object cashRegisterId)
        {
            // Sums document-level and item-level discounts through UNION ALL, so a document with
            // both contributes once for each level. When DiscountType is 0, Discount acts as a
            // percentage and the pre-discount amount is rebuilt from Total: Total 90 with Discount
            // 10 gives 90 / (90 / 100) - 90 = 10. Discount 100 would divide by zero, so the
            // price-times-quantity sum is used instead. Other types add Discount directly.
            // COALESCE returns 0 when nothing matches.
            return Convert.ToDecimal(Get<object>(SELECT_OPEN_DISCOUNTS_GRANTED, QueryParameter.Single("CashRegisterId", cashRegisterId)));
        }

        /// <summary>
        /// Runs the same discount template as the open variant, with both placeholders filled by
        /// the Z report's inclusive document range.
        /// </summary>
        internal decimal GetDiscountsGrantedForZReport(object cashRegisterId, int zReportNumber)
        {
            // When no ZReport row matches, @From and @To stay NULL, no row qualifies, and COALESCE
            // makes the result 0 rather than a null.
            return Convert.ToDecimal(Get<object>(SELECT_DISCOUNTS_GRANTED_BY_Z_REPORT_NUMBER, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) }));
        }

        #endregion

        #region Z Report open/closed

        /// <summary>
        /// Gets outstanding balance for customer.
        /// </summary>      
        internal decimal GetOutstandingBalance(object customerId)
        {
            // Covers every document of the customer with PaidStatus 1 and positive StockDirection,
            // regardless of register or Z report. A document with no payments adds its Total. With
            // payments, only those whose type has MarkAsPaid 0 add their amount. For example,
            // payments of 20 (MarkAsPaid 0) and 30 (MarkAsPaid 1) on one document add 20.
            // StockDirection 1 amounts are subtracted, and the result is 0 when nothing matches.
            return Convert.ToDecimal(Get<object>(SELECT_OUTSTANDING_BALANCE_FOR_CUSTOMER, QueryParameter.Single("CustomerId", customerId)));
        }

        #endregion

        #region Credit Payments

        /// <summary>
        /// Payments are attributed to the user who recorded the payment (Payment.UserId), not the
        /// document's user as in the sales reports.
        /// </summary>
        internal IEnumerable<ShiftReport> GetOpenCollectedCreditPayments(object cashRegisterId)
        {
            return GetList<ShiftReport>(SELECT_OPEN_CREDIT_PAYMENTS_COLLECTED, QueryParameter.Single("CashRegisterId", cashRegisterId), shiftReportExtractor);
        }

        /// <summary>
        /// Gets all senior credit payments collected for given Z Report.
        /// </summary>      
        internal IEnumerable<ShiftReport> GetCollectedCreditPayments(object cashRegisterId, int zReportNumber)
        {
            // Selects payments stamped with this Z report's Id whose DocumentId lies below the
            // report's FromDocumentId, meaning payments collected now against documents from
            // earlier periods. Payments on documents inside the report's own range are excluded
            // here.
            return GetList<ShiftReport>(SELECT_CREDIT_PAYMENTS_COLLECTED_BY_Z_REPORT_NUMBER, new[] { new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("Number", zReportNumber) }, shiftReportExtractor);
        }

        #endregion
    }
}

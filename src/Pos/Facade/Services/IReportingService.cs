/*
 * Reporting queries: chart series of sales by month and hour and of top products, groups and
 * customers; the business-day report, chosen by report type or by Z report number; tax reports
 * that are still open or closed by a given Z report; sold items; Z reports; and open sales and
 * credit-collection totals per user.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface IReportingService
    {
        IEnumerable<ChartItem> GetMonthlySales(int year);
        /// <summary>
        /// When limit is left out it defaults to 5.
        /// </summary>
        IEnumerable<ChartItem> GetTopSellingProducts(DateTime start, DateTime end, int limit = 5);
        IEnumerable<ChartItem> GetHourlySales(DateTime start, DateTime end);
        IEnumerable<ChartItem> GetHourlySalesCount(DateTime start, DateTime end);
        IEnumerable<ChartItem> GetTopSellingGroups(DateTime start, DateTime end);
        IEnumerable<ChartItem> GetTopCustomers(DateTime start, DateTime end);
        string GetConnectionString();
        BusinessDayReport GetBusinessDayReport(FiscalReports reportType);
        BusinessDayReport GetBusinessDayReport(int zReportNumber);
        IEnumerable<TaxReport> GetOpenTaxReports();
        IEnumerable<TaxReport> GetTaxReportsByZReport(int zReportNumber);
        IEnumerable<SoldItem> GetSoldItemsReport();
        int GetNextZReportNumber();
        IEnumerable<ZReport> GetZReports(DateTime from, DateTime to);
        ZReport GetZReport(int number);
        IEnumerable<ShiftReport> GetOpenSalesReports();
        IEnumerable<ShiftReport> GetOpenCreditPaymentsCollections();
    }
}

/*
 * Builds sales charts and business-day reports from the reporting, Z report and starting cash
 * repositories. Chart queries take only a year or a date range. Report queries are scoped to the
 * current cash register, read through the inherited CashRegisterService. Open queries cover data
 * not yet closed by a Z report, while the numbered variants rebuild a report that is already
 * closed.
 */
using Brinevex.Data;
using Brinevex.Networking.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models.Reporting;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;

namespace Brinevex.Networking.Services
{
    public class ReportingService : CashRegisterAwareService, IReportingService
    {
        ReportingRepository reportingRepo = new ReportingRepository();

        ZReportRepository zReportRepo = new ZReportRepository();

        StartingCashRepository startingCashRepository = new StartingCashRepository();

        public IEnumerable<ChartItem> GetMonthlySales(int year)
        {
            return reportingRepo.GetMonthlySales(year);
        }

        public IEnumerable<ChartItem> GetTopSellingProducts(DateTime start, DateTime end, int limit = 5)
        {
            // limit defaults to five entries when the caller omits it.
            return reportingRepo.GetTopSellingProducts(start, end, limit);
        }

        public IEnumerable<ChartItem> GetHourlySales(DateTime start, DateTime end)
        {
            return reportingRepo.GetHourlySales(start, end);
        }

        public IEnumerable<ChartItem> GetHourlySalesCount(DateTime start, DateTime end)
        {
            return reportingRepo.GetHourlySalesCount(start, end);
        }

        public IEnumerable<ChartItem> GetTopSellingGroups(DateTime start, DateTime end)
        {
            return reportingRepo.GetTopSellingGroups(start, end);
        }

        public IEnumerable<ChartItem> GetTopCustomers(DateTime start, DateTime end)
        {
            return reportingRepo.GetTopCustomers(start, end);
        }

        public string GetConnectionString()
        {
            // Returns the connection string held by the static Connector, not one this service
            // owns.
            return Connector.ConnectionString;
        }

        /// <summary>
        /// Collects the current register's totals not yet closed by a Z report into one report.
        /// Each repository call reads CashRegisterService.Current again.
        /// </summary>
        public BusinessDayReport GetBusinessDayReport(Pos.Core.FiscalReports reportType)
        {
            var report = new BusinessDayReport
            {
                ReportDate = Session.BusinessDay,
                CashRegister = CashRegisterService.Current,
                FromDocumentNumber = reportingRepo.GetMinOpenDocumentNumber(CashRegisterService.Current.Id),
                ToDocumentNumber = reportingRepo.GetMaxOpenDocumentNumber(CashRegisterService.Current.Id),
                SalesCount = reportingRepo.GetOpenSalesCount(CashRegisterService.Current.Id),
                RefundsCount = reportingRepo.GetOpenRefundsCount(CashRegisterService.Current.Id),
                Sales = GetOpenSalesReports(),
                CreditPaymentsCollected = GetOpenCreditPaymentsCollections(),
                DiscountsGranted = reportingRepo.GetOpenDiscountsGranted(CashRegisterService.Current.Id),
            };

            // Only Z reports receive a number: the last stored Z report number plus one, so a last
            // number of 7 gives 8. This is the same rule CloseRegister uses when it inserts the
            // report. Other report types leave ReportNumber at its default.
            if (reportType.IsZReport())
            {
                report.ReportNumber = zReportRepo.GetLastZReportNumber(CashRegisterService.Current.Id) + 1;
            }
            report.TaxReports = GetOpenTaxReports();
            // Adds the current register's starting cash records that no Z report has closed yet.
            report.StartingCashRecords = startingCashRepository.GetOpenStartingCashRecords(CashRegisterService.Current.Id);

            return report;
        }

        /// <summary>
        /// Rebuilds an already closed Z report of the current register from its number. The report
        /// date is the calendar-date part of that Z report's creation time, and every section uses
        /// the ForZReport query variants.
        /// </summary>
        public BusinessDayReport GetBusinessDayReport(int zReportNumber)
        {
            var currentZReport = zReportRepo.GetZReport(CashRegisterService.Current.Id, zReportNumber);
            return new BusinessDayReport
            {
                ReportDate = currentZReport.DateCreated.Date,
                ReportNumber = zReportNumber,
                CashRegister = CashRegisterService.Current,
                FromDocumentNumber = reportingRepo.GetMinDocumentNumberForZReport(CashRegisterService.Current.Id, zReportNumber),
                ToDocumentNumber = reportingRepo.GetMaxDocumentNumberForZReport(CashRegisterService.Current.Id, zReportNumber),
                SalesCount = reportingRepo.GetSalesCountForZReport(CashRegisterService.Current.Id, zReportNumber),
                RefundsCount = reportingRepo.GetRefundsCountForZReport(CashRegisterService.Current.Id, zReportNumber),
                Sales = reportingRepo.GetSalesReportForZReport(CashRegisterService.Current.Id, zReportNumber),
                CreditPaymentsCollected = reportingRepo.GetCollectedCreditPayments(CashRegisterService.Current.Id, zReportNumber),
                DiscountsGranted = reportingRepo.GetDiscountsGrantedForZReport(CashRegisterService.Current.Id, zReportNumber),
                TaxReports = GetTaxReportsByZReport(zReportNumber),
                StartingCashRecords = startingCashRepository.GetStartingCashRecordsForZReport(CashRegisterService.Current.Id, zReportNumber)
            };
        }

        public IEnumerable<TaxReport> GetOpenTaxReports()
        {
            return reportingRepo.GetOpenTaxReports(CashRegisterService.Current.Id);
        }

        public IEnumerable<TaxReport> GetTaxReportsByZReport(int zReportNumber)
        {
            return reportingRepo.GetTaxReportsForZReport(CashRegisterService.Current.Id, zReportNumber);
        }

        public IEnumerable<SoldItem> GetSoldItemsReport()
        {
            return reportingRepo.GetSoldItemsReport(CashRegisterService.Current.Id);
        }

        public int GetNextZReportNumber()
        {
            // Gives the number GetBusinessDayReport assigns to a Z report: a last stored number of
            // 12 gives 13.
            return zReportRepo.GetLastZReportNumber(CashRegisterService.Current.Id) + 1;
        }

        public IEnumerable<Pos.Core.Models.ZReport> GetZReports(DateTime from, DateTime to)
        {
            return zReportRepo.GetZReports(CashRegisterService.Current.Id, from, to);
        }

        public decimal GetOutstandingBalance(object customerId)
        {
            return reportingRepo.GetOutstandingBalance(customerId);
        }

        public Pos.Core.Models.ZReport GetZReport(int number)
        {
            return zReportRepo.GetZReport(CashRegisterService.Current.Id, number);
        }


        /// <summary>
        /// Supplies the Sales section of the open business-day report.
        /// GetOpenCreditPaymentsCollections below supplies CreditPaymentsCollected.
        /// </summary>
        public IEnumerable<Pos.Core.Models.ShiftReport> GetOpenSalesReports()
        {
            return reportingRepo.GetOpenSalesReport(CashRegisterService.Current.Id);
        }

        public IEnumerable<Pos.Core.Models.ShiftReport> GetOpenCreditPaymentsCollections()
        {
            return reportingRepo.GetOpenCollectedCreditPayments(CashRegisterService.Current.Id);
        }
    }
}

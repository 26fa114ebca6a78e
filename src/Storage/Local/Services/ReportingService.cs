/*
 * Builds chart data and fiscal business day reports from the local database through a reporting
 * repository, a Z report repository and a starting cash repository. The chart methods pass their
 * ranges and limits straight through. GetBusinessDayReport has two forms. One collects the
 * still-open figures for the current business day and numbers the result only when a Z report is
 * requested. The other rebuilds an already stored Z report from the data recorded under its
 * number.
 */
using System;
using System.Collections.Generic;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;

namespace Brinevex.Storage.Local.Services
{
    public class ReportingService : LocalService, IReportingService
    {
        private ReportingRepository reportingRepo;
        private ZReportRepository zReportRepo;
        private StartingCashRepository startingCashRepository;

        #region Constructors

        public ReportingService() : base()
        {
            this.InitializeRepositories();
        }

        public ReportingService(String dataFile) : base(dataFile)
        {
            this.InitializeRepositories();
        }

        #endregion

        #region Initialization

        private void InitializeRepositories()
        {
            this.reportingRepo = this.InitializeRepository<ReportingRepository>();
            this.zReportRepo = this.InitializeRepository<ZReportRepository>();
            this.startingCashRepository = this.InitializeRepository<StartingCashRepository>();
        }

        #endregion

        public IEnumerable<ChartItem> GetMonthlySales(Int32 year)
        {
            return this.reportingRepo.GetMonthlySales(year);
        }

        /// <summary>
        /// The limit defaults to five when the caller leaves it out.
        /// </summary>
        public IEnumerable<ChartItem> GetTopSellingProducts(DateTime start, DateTime end, Int32 limit = 5)
        {
            return this.reportingRepo.GetTopSellingProducts(start, end, limit);
        }

        public IEnumerable<ChartItem> GetHourlySales(DateTime start, DateTime end)
        {
            return this.reportingRepo.GetHourlySales(start, end);
        }

        public IEnumerable<ChartItem> GetHourlySalesCount(DateTime start, DateTime end)
        {
            return this.reportingRepo.GetHourlySalesCount(start, end);
        }

        public IEnumerable<ChartItem> GetTopSellingGroups(DateTime start, DateTime end)
        {
            return this.reportingRepo.GetTopSellingGroups(start, end);
        }

        public IEnumerable<ChartItem> GetTopCustomers(DateTime start, DateTime end)
        {
            return this.reportingRepo.GetTopCustomers(start, end);
        }

        public String GetConnectionString()
        {
            // Returns the connection string held by the base class's connector rather than reading
            // one from the repositories.
            return Connector.ConnectionString;
        }

        /// <summary>
        /// Every figure comes from the repositories' open queries, so the report reflects data not
        /// yet assigned to a Z report number.
        /// </summary>
        public BusinessDayReport GetBusinessDayReport(FiscalReports reportType)
        {
            var report = new BusinessDayReport
            {
                ReportDate = Session.BusinessDay
            };

            report.FromDocumentNumber = this.reportingRepo.GetMinOpenDocumentNumber();
            report.ToDocumentNumber = this.reportingRepo.GetMaxOpenDocumentNumber();
            report.SalesCount = this.reportingRepo.GetOpenSalesCount();
            report.RefundsCount = this.reportingRepo.GetOpenRefundsCount();
            report.Sales = this.GetOpenSalesReports();
            report.CreditPaymentsCollected = this.GetOpenCreditPaymentsCollections();
            report.DiscountsGranted = this.reportingRepo.GetOpenDiscountsGranted();

            if (reportType.IsZReport())
            {
                // Only a Z report is numbered, as the last stored Z report number plus one. For
                // example, if the last is 17 this report gets 18. Any other report type keeps the
                // default number. The same rule is in GetNextZReportNumber.
                report.ReportNumber = this.zReportRepo.GetLastZReportNumber() + 1;
            }

            report.TaxReports = GetOpenTaxReports();
            report.StartingCashRecords = this.startingCashRepository.GetOpenStartingCashRecords();

            return report;
        }

        /// <summary>
        /// Rebuilds a closed Z report so it can be printed again, using the queries tied to that
        /// number instead of the open ones.
        /// </summary>
        public BusinessDayReport GetBusinessDayReport(Int32 zReportNumber)
        {
            // The stored Z report must exist, because its creation date is read directly while the
            // result is built.
            var zReport = this.zReportRepo.GetZReport(zReportNumber);

            return new BusinessDayReport
            {
                // we only need the date not the time on here
                ReportDate = zReport.DateCreated.Date,

                ReportNumber = zReportNumber,

                FromDocumentNumber = this.reportingRepo.GetMinDocumentNumberForZReport(zReportNumber),
                ToDocumentNumber = this.reportingRepo.GetMaxDocumentNumberForZReport(zReportNumber),

                SalesCount = this.reportingRepo.GetSalesCountForZReport(zReportNumber),
                RefundsCount = this.reportingRepo.GetRefundsCountForZReport(zReportNumber),

                CreditPaymentsCollected = this.reportingRepo.GetCollectedCreditPayments(zReportNumber),
                Sales = this.reportingRepo.GetSalesReportForZReport(zReportNumber),

                DiscountsGranted = this.reportingRepo.GetDiscountsGrantedForZReport(zReportNumber),

                TaxReports = GetTaxReportsByZReport(zReportNumber),

                StartingCashRecords = this.startingCashRepository.GetStartingCashRecordsForZReport(zReportNumber)
            };
        }

        public IEnumerable<TaxReport> GetOpenTaxReports()
        {
            return this.reportingRepo.GetOpenTaxReports();
        }

        public IEnumerable<ShiftReport> GetOpenCreditPaymentsCollections()
        {
            return this.reportingRepo.GetOpenCollectedCreditPayments();
        }

        public IEnumerable<ShiftReport> GetOpenSalesReports()
        {
            return this.reportingRepo.GetOpenSalesReport();
        }

        /// <summary>
        /// Returns the tax lines recorded under the given Z report number. The rebuild overload
        /// above uses it.
        /// </summary>
        public IEnumerable<TaxReport> GetTaxReportsByZReport(Int32 zReportNumber)
        {
            return this.reportingRepo.GetTaxReportsForZReport(zReportNumber);
        }

        public IEnumerable<SoldItem> GetSoldItemsReport()
        {
            return this.reportingRepo.GetSoldItemsReport();
        }

        public Int32 GetNextZReportNumber()
        {
            // Computed the same way as the report number in GetBusinessDayReport, so both give the
            // same value until a new Z report is stored.
            return this.zReportRepo.GetLastZReportNumber() + 1;
        }

        public IEnumerable<ZReport> GetZReports(DateTime from, DateTime to)
        {
            return this.zReportRepo.GetZReports(from, to);
        }

        public ZReport GetZReport(Int32 number)
        {
            return this.zReportRepo.GetZReport(number);
        }

    }
}

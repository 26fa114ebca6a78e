/*
 * Holds one business day's figures for a cash register: the range of document numbers, the sale
 * and refund counts, payments per user for sales and for collected credit, discounts granted, tax
 * totals per rate and the starting-cash records.
 */
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models.Reporting
{
    public class BusinessDayReport
    {
        public DateTime ReportDate { get; set; }

        public CashRegister CashRegister { get; set; }

        /// <summary>
        /// Set only for a Z report.
        /// </summary>
        public int? ReportNumber { get; set; }

        public string FromDocumentNumber { get; set; }

        public string ToDocumentNumber { get; set; }

        public int SalesCount { get; set; }

        public int RefundsCount { get; set; }

        public IEnumerable<ShiftReport> Sales { get; set; }

        public IEnumerable<ShiftReport> CreditPaymentsCollected { get; set; }

        public decimal DiscountsGranted { get; set; }

        public IEnumerable<TaxReport> TaxReports { get; set; }

        public IEnumerable<StartingCashRecord> StartingCashRecords { get; set; }
    }
}

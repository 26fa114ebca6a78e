/*
 * Runs one register through three Z report closes and checks what the reporting service reads back
 * for closed and open business days. The Shop constructor connects to the database before
 * ReportingService and CashRegisterService are created, and all of them share that one database.
 * The documents Shop inserts are therefore what CloseRegister and the reports read. A sale on a
 * second register is inserted between the first sale and the refund, and it stays out of this
 * register's report.
 */
using System;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class CloseRegisterTests
    {
        [Fact]
        public void CloseRegister_CreatesTheNextZReport_ClosesStartingCashAndStampsPayments()
        {
            var shop = new Shop();
            var reports = new ReportingService();
            var registers = new CashRegisterService();
            registers.InsertStartingCash(new StartingCashRecord { User = new User { Id = 1 }, CashRegister = registers.Current, Amount = 100m, DateCreated = DateTime.Now });
            var tea = shop.Product("Tea", 12.2m, new Tax { Name = "VAT", Rate = 22m, IsEnabled = true });
            var sale = shop.Insert("SAL", DateTime.Today, (tea, 2m));
            var till2 = new CashRegister { Name = "Till 2" };
            registers.Insert(till2);
            var other = shop.New("SAL", DateTime.Today, shop.Cash, (tea, 3m));
            other.CashRegister = till2;
            shop.Documents.InsertDocument(other);
            var refund = shop.Insert("REF", DateTime.Today, (tea, 1m));

            // The first close gets number 1 and spans from the sale to the refund. It also closes
            // the starting cash, so StartingCashExists turns false and the next number is 2.
            var z = registers.CloseRegister();
            Assert.Equal(1, z.Number);
            Assert.NotNull(z.Id);
            Assert.Equal(sale.Id, z.FromDocumentId);
            Assert.Equal(refund.Id, z.ToDocumentId);
            Assert.False(registers.StartingCashExists());
            Assert.Equal(1, registers.GetLastZReportNumber());
            Assert.Equal(2, reports.GetNextZReportNumber());
            Assert.Equal(refund.Id, reports.GetZReport(1).ToDocumentId);
            Assert.Null(reports.GetZReport(2));
            Assert.Single(reports.GetZReports(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
            Assert.Empty(reports.GetZReports(DateTime.Today.AddDays(1), DateTime.Today.AddDays(2)));

            // Asking for the open day through FiscalReports.ZReport gives report number 2 with
            // nothing in it yet.
            var open = reports.GetBusinessDayReport(FiscalReports.ZReport);
            Assert.Equal(2, open.ReportNumber);
            Assert.Equal(0, open.SalesCount);
            Assert.Empty(open.Sales);
            Assert.Empty(open.TaxReports);
            Assert.Empty(open.StartingCashRecords);

            // Both first and last document numbers are the sale's because the refund is counted
            // separately. The cash amount 12.2 equals the sale's 24.4 less the refund's 12.2. The
            // VAT included in 12.2 is 12.2 × 22 / 122 = 2.2, and Math.Round to 6 places drops
            // decimal tails.
            var closed = reports.GetBusinessDayReport(1);
            Assert.Equal(DateTime.Today, closed.ReportDate);
            Assert.Equal(sale.Number, closed.FromDocumentNumber);
            Assert.Equal(sale.Number, closed.ToDocumentNumber);
            Assert.Equal(1, closed.SalesCount);
            Assert.Equal(1, closed.RefundsCount);
            var paid = Assert.Single(Assert.Single(closed.Sales).Payments);
            Assert.Equal("Cash", paid.PaymentType.Name);
            Assert.Equal(12.2m, Math.Round(paid.Amount, 6));
            var vat = Assert.Single(closed.TaxReports);
            Assert.Equal(2.2m, Math.Round(vat.Amount, 6));
            Assert.Equal(12.2m, Math.Round(vat.Total, 6));
            var cash = Assert.Single(closed.StartingCashRecords);
            Assert.Equal(100m, cash.Amount);
            Assert.Equal(1, cash.ZReportNumber);

            // A payment taken later on a closed document is a collected credit payment, open until the next Z report.
            var stored = shop.Documents.GetDocument(sale.Id);
            stored.Payments.Add(new Payment(shop.Cash, 5m) { Date = DateTime.Today });
            shop.Documents.UpdateDocument(stored);
            Assert.Equal(5m, Assert.Single(Assert.Single(reports.GetOpenCreditPaymentsCollections()).Payments).Amount);
            // A report with only a refund has no first or last sale, also once later sales exist.
            shop.Insert("REF", DateTime.Today, (tea, 1m));
            // This second close covers only the refund. The sale inserted after it opens the third
            // close, whose FromDocumentId is that sale.
            registers.CloseRegister();
            var next = shop.Insert("SAL", DateTime.Today, (tea, 1m));
            var z3 = registers.CloseRegister();
            Assert.Equal(next.Id, z3.FromDocumentId);
            // The collected 5 now belongs to report 2, so no open credit payment collections
            // remain.
            Assert.Empty(reports.GetOpenCreditPaymentsCollections());
            var refundsOnly = reports.GetBusinessDayReport(2);
            Assert.Equal(5m, Assert.Single(Assert.Single(refundsOnly.CreditPaymentsCollected).Payments).Amount);
            Assert.Null(refundsOnly.FromDocumentNumber);
            Assert.Null(refundsOnly.ToDocumentNumber);
        }
    }
}

/*
 * Tests ReportingService and CashRegisterService on the Shop fixture. The tests cover net sales
 * charts, the business day report before the first Z report and after a close, and the tax and
 * sold-item reports. The Text helpers turn each result into one string so a whole series is
 * compared at once, with "-" for a null category, payment type or tax. Documents are inserted
 * first and reports read them afterwards. In the closing test, later asserts depend on
 * CloseRegister having stamped the earlier rows.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using Brinevex.Storage.Local.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class ReportingTests
    {
        private static string Text(IEnumerable<ChartItem> items)
        {
            // Up to two decimals are shown, so 4.50 prints as 4.5 and 10.00 as 10.
            return string.Join(",", items.Select(x => (x.Category ?? "-") + ":" + x.Value.ToString("0.##")));
        }

        private static string Text(IEnumerable<ShiftReport> reports)
        {
            // One entry per payment row of each report, prefixed with the user's first name.
            return string.Join(",", reports.SelectMany(r => r.Payments.Select(x => r.User.FirstName + "/" + (x.PaymentType.Name ?? "-") + ":" + x.Amount.ToString("0.##"))));
        }

        private static string Text(IEnumerable<TaxReport> reports)
        {
            // Sorted because the order of tax rows is not part of what is checked. Each entry is
            // the tax name, the tax amount and the total.
            return string.Join(",", reports.Select(x => (x.Tax?.Name ?? "-") + ":" + x.Amount.ToString("0.##") + "/" + x.Total.ToString("0.##")).OrderBy(x => x));
        }

        [Fact]
        public void ChartsGiveNetSalesPerMonthHourProductGroupAndCustomer()
        {
            using (var shop = new Shop())
            using (var customers = new CustomerService(shop.File))
            using (var reports = new ReportingService(shop.File))
            {
                var big = new Customer { Name = "Big", IsEnabled = true, IsCustomer = true };
                customers.Save(big);
                // January holds a Cola 4 sale of 10.00 at 10:05. March holds a sale to Big of
                // Bread 2 + Cola 2 = 7.00, a refund to Big of Cola 1 = 2.50 and a purchase of 50
                // Cola.
                shop.Insert(2, new DateTime(2024, 1, 15, 10, 5, 0), shop.Cash, shop.Item(shop.Cola, 4));
                var sale = shop.Document(2, new DateTime(2024, 3, 3, 14, 0, 0), shop.Cash, shop.Item(shop.Bread, 2), shop.Item(shop.Cola, 2));
                sale.Customer = big;
                shop.Documents.InsertDocument(sale);
                var refund = shop.Document(4, new DateTime(2024, 3, 4, 14, 30, 0), shop.Cash, shop.Item(shop.Cola, 1));
                refund.Customer = big;
                shop.Documents.InsertDocument(refund);
                shop.Insert(1, new DateTime(2024, 3, 5, 9, 0, 0), null, shop.Item(shop.Cola, 50));

                DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 12, 31);
                // March is 7.00 − 2.50 = 4.5: the refund subtracts and the purchase is ignored.
                Assert.Equal("1:10,3:4.5", Text(reports.GetMonthlySales(2024)));
                // Hour 14 holds the March sale and the refund: 7.00 − 2.50 = 4.5.
                Assert.Equal("10:10,14:4.5", Text(reports.GetHourlySales(start, end)));
                // Hour 14 counts 1, so the refund lowers the amount but does not add to the count.
                Assert.Equal("10:1,14:1", Text(reports.GetHourlySalesCount(start, end)));
                // Cola is 10.00 + 5.00 − 2.50 = 12.5 and Bread is 2.00.
                Assert.Equal("Cola:12.5,Bread:2", Text(reports.GetTopSellingProducts(start, end)));
                Assert.Equal("Cola:12.5", Text(reports.GetTopSellingProducts(start, end, 1)));
                // Bread has no group, so its row has a null category.
                Assert.Equal("Drinks:12.5,-:2", Text(reports.GetTopSellingGroups(start, end)));
                // Big is 7.00 − 2.50 = 4.5; the January sale has no customer and is not listed.
                Assert.Equal("Big:4.5", Text(reports.GetTopCustomers(start, end)));
                Assert.Equal("", Text(reports.GetMonthlySales(2023)));
            }
        }

        /// <summary>
        /// Two sales (one with a 10 % item discount) and a refund, before any Z report exists.
        /// </summary>
        private static Document[] OpenDay(Shop shop, DateTime date)
        {
            return new[]
            {
                shop.Insert(2, date, shop.Cash, shop.Item(shop.Cola, 4)),
                shop.Insert(2, date, shop.Cash, shop.Item(shop.Bread, 2, 10)),
                shop.Insert(4, date, shop.Card, shop.Item(shop.Cola, 1))
            };
        }

        [Fact]
        public void OpenPeriodIsReportedBeforeTheFirstZReport()
        {
            using (var shop = new Shop())
            using (var reports = new ReportingService(shop.File))
            {
                // Cola 4 = 10.00 in cash, Bread 2 with 10 % off = 1.80 in cash, and a refund of
                // Cola 1 = 2.50 by card.
                var documents = OpenDay(shop, DateTime.Today.AddHours(9));

                var report = reports.GetBusinessDayReport(FiscalReports.ZReport);
                Assert.Equal(documents[0].Number, report.FromDocumentNumber);
                Assert.Equal(documents[1].Number, report.ToDocumentNumber);
                Assert.Equal(2, report.SalesCount);
                Assert.Equal(1, report.RefundsCount);
                Assert.Equal(1, report.ReportNumber);
                // Cash is 10.00 + 1.80 = 11.8, and the refund's card payment shows as −2.5.
                Assert.Equal("Admin/Card:-2.5,Admin/Cash:11.8", Text(report.Sales));
                Assert.Empty(report.CreditPaymentsCollected);
                // 1.80 after a 10 % discount was 2.00.
                Assert.Equal(0.2m, Math.Round(report.DiscountsGranted, 2));
                // Cola 10.00 sold and 2.50 refunded hold 2.00 and 0.50 of tax; Bread has none.
                Assert.Equal("-:0/1.8,VAT:1.5/7.5", Text(report.TaxReports));
                // The X report of the same period carries no number, while the Z report above
                // takes 1.
                Assert.Null(reports.GetBusinessDayReport(FiscalReports.XReport).ReportNumber);

                Assert.Equal("-:0/1.8,VAT:1.5/7.5", Text(reports.GetOpenTaxReports()));
                // Sold items are net of the refund: Cola 4 − 1 = 3.
                Assert.Equal(new[] { "Bread/-:2", "Cola/Drinks:3" }, reports.GetSoldItemsReport().Select(x => x.Product + "/" + (x.ProductGroup ?? "-") + ":" + x.Quantity.ToString("0.##")).OrderBy(x => x));
                Assert.Equal(1, reports.GetNextZReportNumber());
                // No Z report is stored until the register is closed.
                Assert.Null(reports.GetZReport(1));
            }
        }

        [Fact]
        public void ClosingTheRegisterMakesTheZReportOfTheOpenPeriod()
        {
            using (var shop = new Shop())
            using (var register = new CashRegisterService(shop.File))
            using (var reports = new ReportingService(shop.File))
            {
                // A cash-in record in the open period; after the close it is no longer open and
                // carries Z number 1.
                register.InsertStartingCash(new StartingCashRecord { User = shop.Admin, Amount = 50, StartingCashType = StartingCashType.CashIn, DateCreated = DateTime.Now });
                var documents = OpenDay(shop, DateTime.Today.AddHours(9));
                Assert.True(register.StartingCashExists());

                // The Z report spans from the first sale's id to the refund's id.
                var z = register.CloseRegister();

                Assert.Equal(new object[] { 1, documents[0].Id, documents[2].Id }, new object[] { z.Number, z.FromDocumentId, z.ToDocumentId });
                Assert.Equal(z.Id, reports.GetZReport(1).Id);
                Assert.Equal(new[] { 1 }, reports.GetZReports(DateTime.Today, DateTime.Today.AddDays(1)).Select(x => x.Number));
                Assert.False(register.StartingCashExists());
                Assert.Empty(register.GetOpenStartingCashRecords());
                Assert.Equal(1, register.GetLastZReportNumber());

                // A sale of the closed period paid after the close is collected as a credit payment.
                documents[1].Payments.Add(new Payment(shop.Card, 1m) { Date = DateTime.Now, DateCreated = DateTime.Now });
                // The added Card payment of 1 is dated now, after the close.
                shop.Documents.UpdateDocument(documents[1]);
                // A new sale, Cola 2 = 5.00 by card, falls in the next period.
                var next = shop.Insert(2, DateTime.Today.AddHours(20), shop.Card, shop.Item(shop.Cola, 2));

                var open = reports.GetBusinessDayReport(FiscalReports.ZReport);
                // The new period is report 2, with one sale and no refunds.
                Assert.Equal(new object[] { 2, next.Number, next.Number, 1, 0 }, new object[] { open.ReportNumber, open.FromDocumentNumber, open.ToDocumentNumber, open.SalesCount, open.RefundsCount });
                Assert.Equal("Admin/Card:5", Text(open.Sales));
                Assert.Equal("Admin/Card:1", Text(reports.GetOpenCreditPaymentsCollections()));
                // 5.00 with 25 % tax included holds 1.00.
                Assert.Equal("VAT:1/5", Text(open.TaxReports));
                Assert.Empty(open.StartingCashRecords);
                Assert.Equal(new[] { "Cola:2" }, reports.GetSoldItemsReport().Select(x => x.Product + ":" + x.Quantity.ToString("0.##")));

                // Reads the closed period back by its Z number.
                var closed = reports.GetBusinessDayReport(1);
                Assert.Equal(new object[] { DateTime.Today, 1, documents[0].Number, documents[1].Number, 2, 1 },
                    new object[] { closed.ReportDate, closed.ReportNumber, closed.FromDocumentNumber, closed.ToDocumentNumber, closed.SalesCount, closed.RefundsCount });
                Assert.Equal(0.2m, Math.Round(closed.DiscountsGranted, 2));
                // Payments stamped with the report by type; the one paid after the close falls into the row with no type.
                Assert.Equal("Admin/Card:-2.5,Admin/Cash:11.8,Admin/-:1", Text(closed.Sales));
                // The starting cash record carries the number of the Z report that closed its
                // period.
                Assert.Equal(new int?[] { 1 }, closed.StartingCashRecords.Select(x => x.ZReportNumber));
                Assert.Equal("-:0/1.8,VAT:1.5/7.5", Text(reports.GetTaxReportsByZReport(1)));
                // Z report 2 does not exist yet, so it has no tax rows.
                Assert.Empty(reports.GetTaxReportsByZReport(2));
            }
        }
    }
}

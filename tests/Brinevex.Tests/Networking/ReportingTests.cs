/*
 * Checks the reporting service's charts, outstanding balance and business-day report against
 * documents inserted through the Shop helper. Each expected figure is a sum worked out by hand
 * from the test's own prices and quantities. The first test runs every chart query over one set of
 * documents. The second reads the Z and X reports and the sold-items report of the same open
 * business day.
 */
using System;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class ReportingTests
    {
        [Fact]
        public void Charts_ShowNetSalesByMonthHourProductGroupAndCustomer_AndTheOutstandingBalance()
        {
            var shop = new Shop();
            var reports = new ReportingService();
            var customers = new CustomerService();
            Customer acme = new Customer { Name = "Acme", IsEnabled = true }, bob = new Customer { Name = "Bob", IsEnabled = true };
            customers.Save(acme);
            customers.Save(bob);
            var drinks = new ProductGroup { Name = "Drinks" };
            shop.Products.Save(drinks);
            var tea = shop.Product("Tea", 10m);
            shop.Products.SetProductGroup(tea, drinks);
            var bag = shop.Product("Bag", 2m);

            // Each inserted document has one item and the cash payment, and its customer is set
            // before InsertDocument stores it.
            Action<string, DateTime, Customer, Product, decimal> insert = (type, date, customer, product, quantity) =>
            {
                var document = shop.New(type, date, shop.Cash, (product, quantity));
                document.Customer = customer;
                shop.Documents.InsertDocument(document);
            };
            // At 10 each, Acme's January sale is 100 and its refund 30, so January nets 70; Bob's
            // March bag sale is 25 × 2 = 50. The purchase and the December 2023 sale are not part
            // of any expected figure.
            insert("SAL", new DateTime(2024, 1, 10, 10, 15, 0), acme, tea, 10m);
            insert("REF", new DateTime(2024, 1, 20, 10, 40, 0), acme, tea, 3m);
            insert("SAL", new DateTime(2024, 3, 3, 14, 5, 0), bob, bag, 25m);
            insert("PUR", new DateTime(2024, 1, 5, 9, 0, 0), null, bag, 500m);
            insert("SAL", new DateTime(2023, 12, 31, 10, 0, 0), acme, tea, 1m);

            DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 12, 31);
            // Renders the items as Category=Value with up to two decimals, so a whole chart is
            // compared as one string.
            Func<System.Collections.Generic.IEnumerable<Pos.Core.Models.Reporting.ChartItem>, string> show = items => string.Join(" ", items.Select(x => x.Category + "=" + x.Value.ToString("0.##")));
            // Months are ordered by number rather than as strings, because as strings 10 would
            // sort before 3.
            Assert.Equal("1=70 3=50", show(reports.GetMonthlySales(2024).OrderBy(x => int.Parse(x.Category))));
            Assert.Equal("10=70 14=50", show(reports.GetHourlySales(start, end).OrderBy(x => x.Category)));
            // Hour 10 holds one sale and one refund, yet its count is 1.
            Assert.Equal("10=1 14=1", show(reports.GetHourlySalesCount(start, end).OrderBy(x => x.Category)));
            // No OrderBy is applied here, so the service itself must return the largest net sales
            // first; a count of 1 keeps only Tea.
            Assert.Equal("Tea=70 Bag=50", show(reports.GetTopSellingProducts(start, end)));
            Assert.Equal("Tea=70", show(reports.GetTopSellingProducts(start, end, 1)));
            // Bag has no product group, so its sales appear under an empty category.
            Assert.Equal("Drinks=70 =50", show(reports.GetTopSellingGroups(start, end)));
            Assert.Equal("Acme=70 Bob=50", show(reports.GetTopCustomers(start, end)));

            // Outstanding: unpaid sales and refunds of the customer, by their total when they have no payment and
            // by the payments whose type does not mark the document paid.
            var credit = new PaymentType { Name = "Credit", IsEnabled = true };
            shop.Documents.SavePaymentType(credit);
            Action<string, PaymentType, PaidStatus, decimal> owe = (type, payment, status, quantity) =>
            {
                var document = shop.New(type, new DateTime(2025, 2, 1), payment, (tea, quantity));
                document.Customer = acme;
                document.PaidStatus = status;
                shop.Documents.InsertDocument(document);
            };
            // Expected 90 = 100 (unpaid sale with no payment) − 30 (unpaid refund) + 20 (unpaid
            // sale paid by credit); the sale paid in cash and the sale marked Paid add nothing.
            owe("SAL", null, PaidStatus.Unpaid, 10m);
            owe("REF", null, PaidStatus.Unpaid, 3m);
            owe("SAL", credit, PaidStatus.Unpaid, 2m);
            owe("SAL", shop.Cash, PaidStatus.Unpaid, 4m);
            owe("SAL", null, PaidStatus.Paid, 5m);
            Assert.Equal(90m, reports.GetOutstandingBalance(acme.Id));
            Assert.Equal(0m, reports.GetOutstandingBalance(bob.Id));
        }

        [Fact]
        public void BusinessDayReport_OfTheOpenPeriod_CountsSalesTaxesDiscountsSoldItemsAndStartingCash()
        {
            var shop = new Shop();
            var reports = new ReportingService();
            var registers = new CashRegisterService();
            // This starting cash of 50 later appears as the report's single StartingCashRecords
            // entry.
            registers.InsertStartingCash(new StartingCashRecord { User = new User { Id = 1 }, CashRegister = registers.Current, Amount = 50m, DateCreated = DateTime.Now });
            var drinks = new ProductGroup { Name = "Drinks" };
            shop.Products.Save(drinks);
            // Tea's price of 12.2 includes 22% VAT: 12.2 / 1.22 = 10 net plus 2.2 tax.
            var tea = shop.Product("Tea", 12.2m, new Tax { Name = "VAT", Rate = 22m, IsEnabled = true });
            shop.Products.SetProductGroup(tea, drinks);
            var bag = shop.Product("Bag", 1m);

            // 27.4 of sales: 2 × 12.2 for tea plus 3 × 1 for bags.
            var first = shop.Insert("SAL", DateTime.Today, (tea, 2m), (bag, 3m));
            var second = shop.New("SAL", DateTime.Today, null, (tea, 1m));
            // A 10% discount takes 1.22 off 12.2, so the total and the payment are both set to
            // 10.98.
            second.Items[0].Discount = new Discount(10m, DiscountType.Percent, DiscountApplyRule.Default);
            second.Total = 10.98m;
            second.Payments.Add(new Payment(shop.Cash, 10.98m) { Date = DateTime.Today });
            shop.Documents.InsertDocument(second);
            shop.Insert("REF", DateTime.Today, (bag, 1m));

            // Only the Z report gets a number, which is 1 here; the X report's number is null.
            var report = reports.GetBusinessDayReport(FiscalReports.ZReport);
            Assert.Equal(1, report.ReportNumber);
            Assert.Null(reports.GetBusinessDayReport(FiscalReports.XReport).ReportNumber);
            Assert.Equal(Session.BusinessDay, report.ReportDate);
            Assert.Equal(1, report.CashRegister.Id);
            Assert.Equal(first.Number, report.FromDocumentNumber);
            // The range runs from the first sale to the second, leaving the refund outside it.
            Assert.Equal(second.Number, report.ToDocumentNumber);
            Assert.Equal(2, report.SalesCount);
            Assert.Equal(1, report.RefundsCount);
            var sales = Assert.Single(report.Sales);
            Assert.Equal("Admin", sales.User.FirstName);
            // Sales net 27.4 + 10.98 = 38.38 and the refund gives -1.
            Assert.Equal(new[] { 38.38m, -1m }, sales.Payments.Select(x => Math.Round(x.Amount, 6)));
            Assert.Empty(report.CreditPaymentsCollected);
            Assert.Equal(1.22m, Math.Round(report.DiscountsGranted, 6));
            Assert.Equal(50m, Assert.Single(report.StartingCashRecords).Amount);

            // Sorting on Tax == null puts false before true, so the taxed group comes first.
            var taxes = report.TaxReports.OrderBy(x => x.Tax == null).ToList();
            Assert.Equal(2, taxes.Count);
            Assert.Equal("VAT", taxes[0].Tax.Name);
            Assert.Equal(22m, taxes[0].Tax.Rate);
            // VAT totals 24.4 + 10.98 = 35.38, of which 35.38 × 22 / 122 = 6.38 is tax; the
            // untaxed group totals 3 − 1 = 2.
            Assert.Equal(6.38m, Math.Round(taxes[0].Amount, 6));
            Assert.Equal(35.38m, Math.Round(taxes[0].Total, 6));
            Assert.Equal(0m, taxes[1].Amount);
            Assert.Equal(2m, Math.Round(taxes[1].Total, 6));

            // Refunds are netted out: Bag is 3 − 1 = 2 and Tea is 2 + 1 = 3, and Bag's empty group
            // leaves two slashes side by side.
            Assert.Equal(new[] { "Bag//2", "Tea/Drinks/3" }, reports.GetSoldItemsReport().Select(x => x.Product + "/" + x.ProductGroup + "/" + x.Quantity.ToString("0.##")).OrderBy(x => x));
        }
    }
}

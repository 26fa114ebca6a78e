/*
 * Runs the same sale-and-report routine twice, first against a local database file and then
 * against SQL Server, and exits with 1 when the SQL Server connection fails. SellAndReport takes
 * only the service interfaces, so both back ends go through identical steps. Each back end gets
 * its container registration and settings before its services are used: the document number
 * service before the local services, and the credentials and cash register service before the
 * connection attempt.
 */
using Brinevex.Data.SQLite;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;
using Brinevex.Pos.Facade.Services;
using System;
using System.Linq;
using Local = Brinevex.Storage.Local.Services;
using Networking = Brinevex.Networking.Services;

namespace Backoffice
{
    /// <summary>
    /// Does the part of the point-of-sale program that loads the services: registers what they resolve, opens
    /// the Local services on a database file, saves a product and a sale and prints the open business-day
    /// report, then connects the Networking services through Config.xml and does the same there.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first command-line argument, when given, replaces the default database file.
            var databaseFile = args.Length > 0 ? args[0] : SQLiteRepositoryInitializer.DefaultDatabaseFile;

            BrinevexContainer.Register<IDocumentNumberService>(new DocumentNumberService());

            Console.WriteLine("Local database: " + databaseFile);
            // All three local services open the same file, and the using blocks dispose them
            // before the SQL Server part begins.
            using (var products = new Local.ProductService(databaseFile))
            using (var documents = new Local.DocumentService(databaseFile))
            using (var reports = new Local.ReportingService(databaseFile))
            {
                // The user and warehouse are passed with only Id 1 set; they are not loaded from
                // the database.
                SellAndReport(products, documents, reports, new User { Id = 1L }, new Warehouse { Id = 1L });
            }

            // GetEnvironmentVariable gives null when a variable is unset, so the credentials are
            // then null.
            Credentials.UserName = Environment.GetEnvironmentVariable("BRINEVEX_SQL_USER");
            Credentials.Password = Environment.GetEnvironmentVariable("BRINEVEX_SQL_PASSWORD");
            BrinevexContainer.Register<ICashRegisterService>(new Networking.CashRegisterService());

            // When Connect returns false, the program stops here, but the local sale has already
            // been saved.
            if (!new Networking.ConnectionService().Connect())
            {
                Console.Error.WriteLine("Cannot connect to SQL Server: check Brinevex.Networking/Config.xml under " + ApplicationData.GetLocalApplicationDataDirectory());
                return 1;
            }

            Console.WriteLine("SQL Server database: " + Configuration<Brinevex.Networking.Config>.Instance.Database);
            SellAndReport(new Networking.ProductService(), new Networking.DocumentService(), new Networking.ReportingService(), new User { Id = 1 }, new Warehouse { Id = 1 });

            return 0;
        }

        private static void SellAndReport(IProductService products, IDocumentService documents, IReportingService reports, User user, Warehouse warehouse)
        {
            // The first existing tax is reused, and a 20% VAT is created and saved only when the
            // list is empty, so repeated runs do not add more taxes.
            var vat = products.GetTaxes().FirstOrDefault();
            if (vat == null)
            {
                vat = new Tax { Name = "VAT", Rate = 20, IsEnabled = true };
                products.SaveTax(vat);
            }

            // Because each run takes a fresh code from GetNextCode, every run saves another Coffee
            // product at 2.40 with tax included.
            var coffee = new Product { Name = "Coffee", Code = products.GetNextCode(), Price = 2.40m, IsTaxInclusivePrice = true, IsEnabled = true };
            coffee.Taxes.Add(vat);
            products.Save(coffee);

            // This follows the same reuse rule as the tax: a Cash payment type is created only
            // when none exists.
            var cash = documents.GetPaymentTypes().FirstOrDefault();
            if (cash == null)
            {
                cash = new PaymentType { Name = "Cash", IsEnabled = true, MarkAsPaid = true };
                documents.SavePaymentType(cash);
            }

            var now = DateTime.Now;
            // The line sells 2 units at the product price with a 0% discount, and the tax is added
            // to the item as well as to the product.
            var item = new DocumentItem { Product = coffee, Quantity = 2, Price = coffee.Price, Discount = new Discount(0, DiscountType.Percent, DiscountApplyRule.Default) };
            item.Taxes.Add(vat);

            // The sale Total is copied from the item's Total, so it must be read after the item is
            // fully built.
            var sale = new Document
            {
                DocumentType = documents.GetDefaultDocumentType(),
                User = user,
                Warehouse = warehouse,
                Date = now,
                StockDate = now,
                DueDate = now,
                DateCreated = now,
                Discount = new Discount(0, DiscountType.Percent, DiscountApplyRule.Default),
                PaidStatus = PaidStatus.Paid,
                Total = item.Total
            };
            sale.Items.Add(item);
            // A single payment covers the whole total, which matches PaidStatus.Paid set above.
            sale.Payments.Add(new Payment(cash, sale.Total) { Date = now, DateCreated = now });
            documents.InsertDocument(sale);
            // The sale Number is read after InsertDocument has run.
            Console.WriteLine("Saved product {0} {1} and sale {2} of {3:0.00}", coffee.Code, coffee.Name, sale.Number, sale.Total);

            var report = reports.GetBusinessDayReport(FiscalReports.XReport);
            Console.WriteLine("Business day {0:d}: {1} sales, documents {2} to {3}", report.ReportDate, report.SalesCount, report.FromDocumentNumber, report.ToDocumentNumber);

            // Payments from every sale in the report are listed one per line, without grouping by
            // payment type.
            foreach (var payment in report.Sales.SelectMany(x => x.Payments))
            {
                Console.WriteLine("  {0,-20} {1,10:0.00}", payment.PaymentType.Name, payment.Amount);
            }

            foreach (var tax in report.TaxReports)
            {
                // A tax report entry with no Tax prints as "No tax", and each amount is
                // right-aligned in 10 characters with two decimals.
                Console.WriteLine("  {0,-20} {1,10:0.00} on {2:0.00}", tax.Tax?.Name ?? "No tax", tax.Amount, tax.Total);
            }
        }
    }
}

using Brinevex.Data.SQLite;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Pos.Loyalty.Models;
using Brinevex.Storage.Local.Data;
using Brinevex.Tests.Networking;
using DataMigration;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Migration
{
    public class MigrationTests
    {
        [Fact]
        public void LocalDatabaseIsMigratedIntoSqlServer()
        {
            var file = TestEnvironment.NewDatabaseFile();
            var source = new SourceServices(file);
            var ana = new User { FirstName = "Ana", LastName = "Novak", AccessLevel = 12, IsEnabled = true, Email = "ana@example.com", Password = "secret1" };
            source.UserService.Save(ana);
            var cash = new PaymentType { Name = "Cash", IsEnabled = true };
            source.DocumentService.SavePaymentType(cash);
            source.DocumentService.SavePaymentType(new PaymentType { Name = "Card", IsEnabled = true });
            var vat = new Tax { Name = "VAT", Rate = 20, Code = "A", IsEnabled = true };
            var reduced = new Tax { Name = "Reduced", Rate = 9.5m, Code = "B", IsEnabled = true };
            source.ProductService.SaveTax(vat);
            source.ProductService.SaveTax(reduced);
            var drinks = new ProductGroup { Name = "Drinks" };
            source.ProductService.Save(drinks);
            var juices = new ProductGroup { Name = "Juices", Group = drinks };
            source.ProductService.Save(juices);
            var cola = new Product { Name = "Cola", Code = "1", Price = 2, IsEnabled = true, Group = drinks };
            cola.Taxes.Add(vat);
            cola.Barcodes.Add(new Barcode("111"));
            source.ProductService.Save(cola);
            var apple = new Product { Name = "Apple juice", Code = "2", Price = 3, IsEnabled = true, Group = juices };
            apple.Taxes.Add(reduced);
            source.ProductService.Save(apple);
            SQLiteRepositoryInitializer.Init<Brinevex.Pos.Loyalty.Local.Data.PromotionRepository>(file).Insert(
                new Promotion { Name = "Happy hour", Discount = 10, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(7) });
            // Four cash entries: the first three closed by Z reports 1, 1 and 2, the last one open.
            var cashRecords = SQLiteRepositoryInitializer.Init<StartingCashRepository>(file);
            void CashIn(decimal amount) => cashRecords.Insert(new StartingCashRecord { User = ana, Amount = amount, StartingCashType = StartingCashType.CashIn, DateCreated = DateTime.Now });
            CashIn(20);
            CashIn(10);
            cashRecords.CloseOpenStartingCashRecords(1);
            CashIn(5);
            cashRecords.CloseOpenStartingCashRecords(2);
            CashIn(50);
            InsertSale(source.DocumentService, "S-1", ana, cash);
            InsertSale(source.DocumentService, "S-2", ana, cash);
            // Both ends of the range miss a document: the next and the previous one stand in for them.
            var zDate = new DateTime(2025, 3, 1, 20, 0, 0);
            SQLiteRepositoryInitializer.Init<ZReportRepository>(file).Insert(new ZReport { Number = 4, FromDocumentId = 0L, ToDocumentId = 99L, DateCreated = zDate });

            // The target already holds a payment type and a tax of the source, the two sales and some stock.
            SqlServerDatabase.Connect();
            var target = new TargetServices();
            var targetCash = new PaymentType { Name = "Cash", IsEnabled = true };
            target.DocumentService.SavePaymentType(targetCash);
            var targetVat = new Tax { Name = "vat", Rate = 20, Code = "A", IsEnabled = true };
            target.ProductService.SaveTax(targetVat);
            var admin = target.UserService.GetUserById(1);
            target.UserService.Save(new User { FirstName = "Zed", LastName = "Target", AccessLevel = 1, IsEnabled = true, Password = "zed" });
            var targetAna = new User { FirstName = "Ana", LastName = "Novak", AccessLevel = 1, IsEnabled = true, Email = "ana@old.example.com", Password = "ana" };
            target.UserService.Save(targetAna);
            var first = InsertSale(target.DocumentService, "S-1", admin, targetCash);
            var second = InsertSale(target.DocumentService, "S-2", admin, targetCash);
            var bag = new Product { Name = "Bag", Code = "9" };
            target.ProductService.Save(bag);
            target.StockService.UpdateStockQuantity(bag, new Warehouse { Id = 1 }, 5);
            Assert.NotEmpty(target.DocumentService.GetShiftReports());

            var output = new StringWriter();
            Assert.Equal(0, Program.Run(source, target, output));

            Assert.Equal(new[] { "Importing payment types...", "Importing taxes...", "Importing users...", "Importing products...", "Importing promotions...",
                "Importing Cash In & Out entries...", "Importing Z reports...", "Importing stock quantities...", "Migration completed." },
                output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

            var users = target.UserService.GetUsers().OrderBy(x => x.Id).ToList();
            // The matched user is updated under its target id; the user between them stays.
            Assert.Equal(new[] { "Admin", "Zed Target", "Ana Novak" }, users.Select(x => x.FullName));
            Assert.Equal(new object[] { 12, targetAna.Id, "ana@example.com" }, new object[] { users[0].AccessLevel, users[2].Id, users[2].Email });
            Assert.Equal(new[] { "Card", "Cash" }, target.DocumentService.GetPaymentTypes().Select(x => x.Name).OrderBy(x => x));
            Assert.Equal(new[] { "Reduced", "vat" }, target.ProductService.GetTaxes().Select(x => x.Name).OrderBy(x => x));

            var targetDrinks = target.ProductService.GetProductGroups().Single();
            var targetJuices = targetDrinks.Items.OfType<ProductGroup>().Single();
            Assert.Equal(new[] { "Drinks", "Juices" }, new[] { targetDrinks.Name, targetJuices.Name });
            var targetCola = target.ProductService.GetProductByCode("1");
            Assert.Equal(new object[] { "Cola", targetDrinks.Id, targetVat.Id, "111" },
                new object[] { targetCola.Name, targetCola.Group.Id, targetCola.Taxes.Single().Id, targetCola.Barcodes.Single().Value });
            var targetApple = target.ProductService.GetProductByCode("2");
            Assert.Equal(new object[] { targetJuices.Id, "Reduced" }, new object[] { targetApple.Group.Id, targetApple.Taxes.Single().Name });

            var promotion = new Brinevex.Pos.Loyalty.Networking.Data.PromotionRepository().All().Single();
            Assert.Equal(new object[] { "Happy hour", 10m }, new object[] { promotion.Name, promotion.Discount });

            var startingCash = target.CashRegisterService.GetOpenStartingCashRecords().Single();
            Assert.Equal(new object[] { targetAna.Id, 50m, 1 }, new object[] { startingCash.User.Id, startingCash.Amount, startingCash.CashRegister.Id });

            // The Z report spans the target's sales of the same numbers; their payments are closed into it and the sales clocked out.
            var reporting = new ReportingService();
            var zReport = reporting.GetZReport(4);
            Assert.Equal(new object[] { first.Id, second.Id, zDate }, new object[] { zReport.FromDocumentId, zReport.ToDocumentId, zReport.DateCreated });
            Assert.Equal(new[] { "Cash" }, reporting.GetBusinessDayReport(4).Sales.SelectMany(x => x.Payments).Select(x => x.PaymentType?.Name).Distinct());
            Assert.Empty(target.DocumentService.GetShiftReports());

            Assert.Equal(0, target.StockService.GetStockQuantity(bag.Id, 1));

            // The next Z report closes only the entry that was open in the source.
            var next = target.CashRegisterService.CloseRegister();
            Assert.Equal(new[] { 50m }, reporting.GetBusinessDayReport(next.Number).StartingCashRecords.Select(x => x.Amount));
        }

        [Fact]
        public void InvalidProductsStopTheMigrationBeforeAnyProductIsWritten()
        {
            var file = TestEnvironment.NewDatabaseFile();
            var source = new SourceServices(file);
            source.ProductService.Save(new ProductGroup { Name = "Drinks" });
            source.ProductService.Save(new Product { Name = "", Code = "1" });
            var cola = new Product { Name = "Cola", Code = "2" };
            cola.Comments.Add(new string('x', 301));
            source.ProductService.Save(cola);
            SqlServerDatabase.Connect();
            var target = new TargetServices();

            var output = new StringWriter();
            Assert.Equal(1, Program.Run(source, target, output));

            var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Importing products...", "Validation failed:" }, lines.Skip(3).Take(2));
            Assert.StartsWith("Product \"\": ", lines[5]);
            Assert.StartsWith("Product \"Cola\": ", lines[6]);
            Assert.Equal(7, lines.Length);
            Assert.Empty(target.ProductService.GetProductGroups());
            Assert.False(target.ProductService.HasProducts());
        }

        private static Document InsertSale(IDocumentService service, string number, User user, PaymentType paymentType)
        {
            var now = DateTime.Now;
            var document = new Document
            {
                Number = number,
                IsImported = true,
                User = user,
                DocumentType = service.GetDefaultDocumentType(),
                Warehouse = new Warehouse { Id = 1 },
                Date = now,
                DueDate = now,
                StockDate = now,
                DateCreated = now,
                Total = 2,
                Discount = new Discount(0, DiscountType.Amount, DiscountApplyRule.Default),
                PaidStatus = PaidStatus.Paid
            };
            document.Payments.Add(new Payment(paymentType, 2) { Date = now, DateCreated = now });
            service.InsertDocument(document);
            return document;
        }
    }
}

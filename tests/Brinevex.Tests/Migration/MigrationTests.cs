/*
 * Runs the migration program from a local SQLite file into a SQL Server target and checks what
 * arrives. The first test fills the source with users, payment types, taxes, nested groups,
 * products, customers with discounts, a promotion, cash entries, documents and Z reports. It seeds
 * the target with overlapping records, runs Program.Run, and checks matching, id remapping,
 * numbering, reports and rebuilt stock. The second test shows that invalid products make the run
 * return 1, list the failures and write no products. Item and InsertDocument work through any
 * IDocumentService, so the same helpers serve both source and target.
 */
using Brinevex.Data.SQLite;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;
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
            // Ana's source email differs from the target Ana's, yet the two are matched later and
            // the target record takes this email.
            var ana = new User { FirstName = "Ana", LastName = "Novak", AccessLevel = 12, IsEnabled = true, Email = "ana@example.com", Password = "secret1" };
            source.UserService.Save(ana);
            var cash = new PaymentType { Name = "Cash", IsEnabled = true };
            source.DocumentService.SavePaymentType(cash);
            var card = new PaymentType { Name = "Card", IsEnabled = true };
            source.DocumentService.SavePaymentType(card);
            // The target already holds a tax named vat with the same rate and code, and cola's VAT
            // maps onto it. Reduced has no counterpart and is created.
            var vat = new Tax { Name = "VAT", Rate = 20, Code = "A", IsEnabled = true };
            var reduced = new Tax { Name = "Reduced", Rate = 9.5m, Code = "B", IsEnabled = true };
            source.ProductService.SaveTax(vat);
            source.ProductService.SaveTax(reduced);
            var drinks = new ProductGroup { Name = "Drinks" };
            source.ProductService.Save(drinks);
            // Juices nests under Drinks, and the target must rebuild that nesting.
            var juices = new ProductGroup { Name = "Juices", Group = drinks };
            source.ProductService.Save(juices);
            var cola = new Product { Name = "Cola", Code = "1", Price = 2, IsEnabled = true, Group = drinks };
            cola.Taxes.Add(vat);
            cola.Barcodes.Add(new Barcode("111"));
            source.ProductService.Save(cola);
            var apple = new Product { Name = "Apple juice", Code = "2", Price = 3, IsEnabled = true, Group = juices };
            apple.Taxes.Add(reduced);
            source.ProductService.Save(apple);
            var slovenia = new Country { Code = "SI", Name = "Slovenia" };
            source.CustomerService.SaveCountry(slovenia);
            // There are three discounts: one on the juices group, one on cola, and one group
            // discount with no item, which arrives with item id 0.
            var bistro = new Customer { Name = "Bistro Mlin", Country = slovenia, IsEnabled = true, IsCustomer = true, LoyaltyCards = new[] { "LC-1" } };
            bistro.Discounts = new[]
            {
                new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 5, Item = juices },
                new CustomerDiscount { DiscountType = DiscountTarget.Product, Value = 10, Item = cola },
                new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 2 }
            };
            source.CustomerService.Save(bistro);
            // Kava shares only its email with the target's Kava d.o.o., and after the run a single
            // Kava d.o.o. is listed.
            source.CustomerService.Save(new Customer { Name = "Kava", Email = "kava@example.com", IsEnabled = true, IsCustomer = true });
            // The promotion is written directly through the loyalty repository on the same file.
            SQLiteRepositoryInitializer.Init<Brinevex.Pos.Loyalty.Local.Data.PromotionRepository>(file).Insert(
                new Promotion { Name = "Happy hour", Discount = 10, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(7) });
            // Four cash entries: the first three closed by Z reports 1, 1 and 2, the last one open.
            var cashRecords = SQLiteRepositoryInitializer.Init<StartingCashRepository>(file);
            void CashIn(decimal amount) => cashRecords.Insert(new StartingCashRecord { User = ana, Amount = amount, StartingCashType = StartingCashType.CashIn, DateCreated = DateTime.Now });
            CashIn(20);
            CashIn(10);
            // Closing with 1 stamps the first two entries (20 and 10). The next close stamps the 5
            // with report 2, and the 50 stays open.
            cashRecords.CloseOpenStartingCashRecords(1);
            CashIn(5);
            cashRecords.CloseOpenStartingCashRecords(2);
            CashIn(50);
            // A purchase, two sales, a count, a sale in Z reports 1 and 2, and an open sale; Z report 1
            // starts before the first document, so the next one stands in for it.
            InsertDocument(source.DocumentService, "PUR", "P-1", ana, null, null, Item(cola, 10), Item(apple, 5));
            InsertDocument(source.DocumentService, "SAL", "S-1", ana, bistro, cash, Item(cola, 2));
            InsertDocument(source.DocumentService, "SAL", "S-2", ana, null, card, Item(apple, 1));
            // The count has quantity 7 against an expected 8, so it moves cola's stock by 7 - 8 =
            // -1.
            InsertDocument(source.DocumentService, "INV", "I-1", ana, null, null, Item(cola, 7, 8));
            InsertDocument(source.DocumentService, "SAL", "S-3", ana, null, cash, Item(cola, 1));
            InsertDocument(source.DocumentService, "SAL", "S-4", ana, null, cash, Item(apple, 1));
            // A purchase voided after the next one leaves the source's counter above its documents.
            var voided = InsertDocument(source.DocumentService, "PUR", "P-2", ana, null, null);
            InsertDocument(source.DocumentService, "PUR", "P-3", ana, null, null);
            source.DocumentService.DeleteDocument(voided);
            var zReports = SQLiteRepositoryInitializer.Init<ZReportRepository>(file);
            var zDate = new DateTime(2025, 3, 1, 20, 0, 0);
            // Report 1 starts at id 0 and ends at 3, covering P-1, S-1 and S-2. Report 2 covers
            // ids 4 and 5, which the target checks map to I-1 and S-3.
            zReports.Insert(new ZReport { Number = 1, FromDocumentId = 0L, ToDocumentId = 3L, DateCreated = zDate });
            zReports.Insert(new ZReport { Number = 2, FromDocumentId = 4L, ToDocumentId = 5L, DateCreated = zDate.AddDays(1) });

            // The target already holds a payment type, a tax, users and a customer of the source, a sale and some stock.
            SqlServerDatabase.Connect();
            // The document number service is registered in the container before TargetServices is
            // built.
            BrinevexContainer.Register<IDocumentNumberService>(new DocumentNumberService());
            var target = new TargetServices();
            var targetCash = new PaymentType { Name = "Cash", IsEnabled = true };
            target.DocumentService.SavePaymentType(targetCash);
            var targetVat = new Tax { Name = "vat", Rate = 20, Code = "A", IsEnabled = true };
            target.ProductService.SaveTax(targetVat);
            target.UserService.Save(new User { FirstName = "Zed", LastName = "Target", AccessLevel = 1, IsEnabled = true, Password = "zed" });
            var targetAna = new User { FirstName = "Ana", LastName = "Novak", AccessLevel = 1, IsEnabled = true, Email = "ana@old.example.com", Password = "ana" };
            target.UserService.Save(targetAna);
            target.CustomerService.Save(new Customer { Name = "Kava d.o.o.", Email = "kava@example.com", IsEnabled = true, IsCustomer = true });
            // T-1 exists on the target first and keeps its place, so the migrated documents follow
            // it.
            InsertDocument(target.DocumentService, "SAL", "T-1", target.UserService.GetUserById(1), null, targetCash);
            var bag = new Product { Name = "Bag", Code = "9" };
            target.ProductService.Save(bag);
            // Bag has target stock of 5 but no documents, and after the run its stock reads 0.
            target.StockService.UpdateStockQuantity(bag, new Warehouse { Id = 1 }, 5);
            // Shift reports exist before the run, and the checks after the run expect none.
            Assert.NotEmpty(target.DocumentService.GetShiftReports());

            var output = new StringWriter();
            // Run returns 0 on success and writes one progress line per step to the writer.
            Assert.Equal(0, Program.Run(source, target, output));

            Assert.Equal(new[] { "Importing payment types...", "Importing taxes...", "Importing users...", "Importing products...", "Importing customers...",
                "Importing promotions...", "Importing Cash In & Out entries...", "Importing documents...", "Importing Z reports...", "Importing stock quantities...",
                "Migration completed." }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

            var users = target.UserService.GetUsers().OrderBy(x => x.Id).ToList();
            // The matched user is updated under its target id; the user between them stays.
            Assert.Equal(new[] { "Admin", "Zed Target", "Ana Novak" }, users.Select(x => x.FullName));
            // Admin ends at level 12, and the matched Ana keeps her target id but takes the source
            // email.
            Assert.Equal(new object[] { 12, targetAna.Id, "ana@example.com" }, new object[] { users[0].AccessLevel, users[2].Id, users[2].Email });
            Assert.Equal(new[] { "Card", "Cash" }, target.DocumentService.GetPaymentTypes().Select(x => x.Name).OrderBy(x => x));
            // VAT arrives as the existing vat, keeping the target's name.
            Assert.Equal(new[] { "Reduced", "vat" }, target.ProductService.GetTaxes().Select(x => x.Name).OrderBy(x => x));

            // Groups come back as a single root, with Juices among its Items.
            var targetDrinks = target.ProductService.GetProductGroups().Single();
            var targetJuices = targetDrinks.Items.OfType<ProductGroup>().Single();
            Assert.Equal(new[] { "Drinks", "Juices" }, new[] { targetDrinks.Name, targetJuices.Name });
            var targetCola = target.ProductService.GetProductByCode("1");
            // Cola points to the target's Drinks and vat ids and keeps its barcode.
            Assert.Equal(new object[] { "Cola", targetDrinks.Id, targetVat.Id, "111" },
                new object[] { targetCola.Name, targetCola.Group.Id, targetCola.Taxes.Single().Id, targetCola.Barcodes.Single().Value });
            var targetApple = target.ProductService.GetProductByCode("2");
            Assert.Equal(new object[] { targetJuices.Id, "Reduced" }, new object[] { targetApple.Group.Id, targetApple.Taxes.Single().Name });

            // The promotion is read back through the networking repository on the target database.
            var promotion = new Brinevex.Pos.Loyalty.Networking.Data.PromotionRepository().All().Single();
            Assert.Equal(new object[] { "Happy hour", 10m }, new object[] { promotion.Name, promotion.Discount });

            // Kava is matched by its email; Bistro arrives with its country, card and discounts on the target's items.
            Assert.Equal(new[] { "Bistro Mlin", "Customer", "Kava d.o.o." }, target.CustomerService.GetCustomers().Select(x => x.Name));
            var targetBistro = target.CustomerService.GetCustomers().First();
            Assert.Equal(new object[] { "SI", "LC-1" }, new object[] { targetBistro.Country.Code, target.CustomerService.GetLoyaltyCards(targetBistro.Id).Single() });
            // Discounts point at the target's juices and cola ids, and the group discount without
            // an item keeps item 0.
            Assert.Equal(new[] { "ProductGroup 0 2", "ProductGroup " + targetJuices.Id + " 5", "Product " + targetCola.Id + " 10" },
                target.CustomerService.GetCustomerDiscounts(targetBistro).Select(x => $"{x.DiscountType} {x.ItemId} {x.Value:0}"));

            // The documents arrive in order with their numbers, on the target's user, customer, products, taxes and payment types.
            var documents = target.DocumentService.GetDocuments(new DocumentSearchParameters()).OrderBy(x => x.Id).ToList();
            // T-1 stays first and the deleted P-2 is absent.
            Assert.Equal(new[] { "T-1", "P-1", "S-1", "S-2", "I-1", "S-3", "S-4", "P-3" }, documents.Select(x => x.Number));
            var sale = target.DocumentService.GetDocument(documents[2].Id);
            // The sale maps onto the target's Ana, Bistro, cola, vat and cash, and lands on cash
            // register 1.
            Assert.Equal(new object[] { targetAna.Id, targetBistro.Id, targetCola.Id, targetVat.Id, targetCash.Id, 1 },
                new object[] { sale.User.Id, sale.Customer.Id, sale.Items.Single().Product.Id, sale.Items.Single().Taxes.Single().Id, sale.Payments.Single().PaymentType.Id, sale.CashRegister.Id });

            // The target goes on numbering purchases from the source's counter.
            var purchase = new Document { DocumentType = documents.Last().DocumentType, Date = DateTime.Now };
            Assert.Equal(source.DocumentService.GetNextDocumentNumber(purchase), target.DocumentService.GetNextDocumentNumber(purchase));

            // Each Z report covers the documents it covered in the source, with their payments and cash entries; the sales are clocked out.
            var reporting = new ReportingService();
            var zReport = reporting.GetZReport(1);
            // On the target, report 1 starts at P-1, the first migrated document, and keeps the
            // source creation date.
            Assert.Equal(new object[] { documents[1].Id, documents[3].Id, zDate }, new object[] { zReport.FromDocumentId, zReport.ToDocumentId, zReport.DateCreated });
            Assert.Equal(new object[] { documents[4].Id, documents[5].Id }, new object[] { reporting.GetZReport(2).FromDocumentId, reporting.GetZReport(2).ToDocumentId });
            // Report 1's sales are S-1 paid in cash and S-2 paid by card.
            Assert.Equal(new[] { "Card", "Cash" }, reporting.GetBusinessDayReport(1).Sales.SelectMany(x => x.Payments).Select(x => x.PaymentType.Name).OrderBy(x => x));
            // Cash entries stay with their reports: 20 and 10 in report 1, and 5 in report 2.
            Assert.Equal(new[] { 20m, 10m }, reporting.GetBusinessDayReport(1).StartingCashRecords.Select(x => x.Amount));
            Assert.Equal(new[] { 5m }, reporting.GetBusinessDayReport(2).StartingCashRecords.Select(x => x.Amount));
            // The open entry of 50 stays open, on the target's Ana and register 1.
            var startingCash = target.CashRegisterService.GetOpenStartingCashRecords().Single();
            Assert.Equal(new object[] { targetAna.Id, 50m, 1 }, new object[] { startingCash.User.Id, startingCash.Amount, startingCash.CashRegister.Id });
            Assert.Empty(target.DocumentService.GetShiftReports());

            // The stock is rebuilt from the documents: Cola 10 - 2 - 1 (count) - 1, Apple juice 5 - 1 - 1.
            Assert.Equal(new[] { 6m, 3m, 0m }, new[] { targetCola, targetApple, bag }.Select(x => target.StockService.GetStockQuantity(x.Id, 1)));

            // The next Z report closes only the entry that was open in the source.
            var next = target.CashRegisterService.CloseRegister();
            // CloseRegister returns the new report, whose business day holds only the entry of 50.
            Assert.Equal(new[] { 50m }, reporting.GetBusinessDayReport(next.Number).StartingCashRecords.Select(x => x.Amount));
        }

        [Fact]
        public void InvalidProductsStopTheMigrationBeforeAnyProductIsWritten()
        {
            var file = TestEnvironment.NewDatabaseFile();
            var source = new SourceServices(file);
            source.ProductService.Save(new ProductGroup { Name = "Drinks" });
            // Both products are invalid: one has an empty name and the other a 301-character
            // comment.
            source.ProductService.Save(new Product { Name = "", Code = "1" });
            var cola = new Product { Name = "Cola", Code = "2" };
            cola.Comments.Add(new string('x', 301));
            source.ProductService.Save(cola);
            SqlServerDatabase.Connect();
            var target = new TargetServices();

            var output = new StringWriter();
            // Return code 1 marks the failure.
            Assert.Equal(1, Program.Run(source, target, output));

            var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Three step lines come first, then the products step, the failure header and one line
            // per invalid product, with nothing after: seven lines in all.
            Assert.Equal(new[] { "Importing products...", "Validation failed:" }, lines.Skip(3).Take(2));
            Assert.StartsWith("Product \"\": ", lines[5]);
            Assert.StartsWith("Product \"Cola\": ", lines[6]);
            Assert.Equal(7, lines.Length);
            // Not even the valid Drinks group is written.
            Assert.Empty(target.ProductService.GetProductGroups());
            Assert.False(target.ProductService.HasProducts());
        }

        /// <summary>
        /// Builds an item priced at the product price, with a zero amount discount and the
        /// product's taxes added. The expected quantity defaults to 0 unless the item is a count.
        /// </summary>
        private static DocumentItem Item(Product product, decimal quantity, decimal expectedQuantity = 0)
        {
            var item = new DocumentItem { Product = product, Quantity = quantity, ExpectedQuantity = expectedQuantity, Price = product.Price, Discount = new Discount(0, DiscountType.Amount, DiscountApplyRule.Default) };
            item.Taxes.AddRange(product.Taxes);
            return item;
        }

        /// <summary>
        /// Builds an imported, paid document of the given type code, dated now on warehouse 1, with
        /// its total summed from the items. When a payment type is given, one payment of that total
        /// is added. Single throws unless exactly one document type has the code.
        /// </summary>
        private static Document InsertDocument(IDocumentService service, string typeCode, string number, User user, Customer customer, PaymentType paymentType, params DocumentItem[] items)
        {
            var now = DateTime.Now;
            var document = new Document
            {
                Number = number,
                IsImported = true,
                User = user,
                Customer = customer,
                DocumentType = service.GetDocumentTypes().Single(x => x.Code == typeCode),
                Warehouse = new Warehouse { Id = 1 },
                Date = now,
                DueDate = now,
                StockDate = now,
                DateCreated = now,
                Total = items.Sum(x => x.Total),
                Discount = new Discount(0, DiscountType.Amount, DiscountApplyRule.Default),
                PaidStatus = PaidStatus.Paid
            };
            document.Items.AddRange(items);
            if (paymentType != null)
            {
                document.Payments.Add(new Payment(paymentType, document.Total) { Date = now, DateCreated = now });
            }
            service.InsertDocument(document);
            return document;
        }
    }
}

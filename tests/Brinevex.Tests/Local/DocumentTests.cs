/*
 * Builds a small shop in a fresh database file and tests DocumentService against it. The tests
 * cover numbering and counters, storing documents with items, taxes and payments, search filters,
 * types and categories, payment types and shift reports. Shop keeps one DocumentService open for
 * its lifetime, and a short-lived ProductService writes the tax and products before that service
 * opens. Item and Document build unsaved objects and Insert saves one, so a test can change a
 * document between building and inserting it. As the asserts show, type 1 is a purchase, 2 a sale
 * (SAL), 3 an inventory count (INV) and 4 a refund (REF).
 */
using Brinevex.Modularity.Infrastructure;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;
using Brinevex.Storage.Local.Services;
using System;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    /// <summary>
    /// A new database file with a 25 % tax, two products (Cola 2.50 with the tax, in Drinks; Bread 1.00 without
    /// tax or group), two payment types and the document number service registered as a host registers it.
    /// </summary>
    internal class Shop : IDisposable
    {
        /// <summary>
        /// Each Shop gets its own file, so tests never see each other's rows.
        /// </summary>
        public readonly string File = TestEnvironment.NewDatabaseFile();
        public readonly DocumentService Documents;
        /// <summary>
        /// Rate 25 is the percent behind the tax asserts: a 2.50 price with tax included holds 2.50
        /// × 25 / 125 = 0.50 of tax.
        /// </summary>
        public readonly Tax Vat = new Tax { Name = "VAT", Rate = 25, IsEnabled = true };
        public readonly ProductGroup Drinks = new ProductGroup { Name = "Drinks" };
        public readonly Product Cola, Bread;
        /// <summary>
        /// Ordinal 2 for Cash and 1 for Card put Card first when payment types are listed.
        /// </summary>
        public readonly PaymentType Cash = new PaymentType { Name = "Cash", ShortcutKey = "F2", Ordinal = 2, IsEnabled = true, MarkAsPaid = true };
        public readonly PaymentType Card = new PaymentType { Name = "Card", Ordinal = 1, IsEnabled = true, MarkAsPaid = true };
        /// <summary>
        /// Admin and Warehouse carry only Id 1 and are never saved here. The reports show this user
        /// named Admin, so the tests rely on the new file already holding user 1.
        /// </summary>
        public readonly User Admin = new User { Id = 1L };
        public readonly Warehouse Warehouse = new Warehouse { Id = 1L };

        public Shop()
        {
            // Registers the number service in the shared BrinevexContainer before DocumentService
            // is created, as a host does; each new Shop registers a new instance.
            BrinevexContainer.Register<IDocumentNumberService>(new DocumentNumberService());

            // The tax and group are saved first so Cola's references carry ids. ProductService is
            // disposed before DocumentService opens the same file.
            using (var products = new ProductService(File))
            {
                products.SaveTax(Vat);
                products.Save(Drinks);
                Cola = new Product { Name = "Cola", Code = "7", Price = 2.5m, IsTaxInclusivePrice = true, IsEnabled = true, Group = Drinks };
                // Only Cola carries the tax. Bread has none, which is why the tax reports show
                // Bread in a row without a tax.
                Cola.Taxes.Add(Vat);
                Cola.Barcodes.Add(new Barcode("500"));
                Bread = new Product { Name = "Bread", Code = "8", Price = 1m, IsTaxInclusivePrice = true, IsEnabled = true };
                products.Save(Cola);
                products.Save(Bread);
            }

            Documents = new DocumentService(File);
            Documents.SavePaymentType(Cash);
            Documents.SavePaymentType(Card);
        }

        public DocumentType Type(long id)
        {
            // Single throws if the id is missing, so a wrong type id fails the test at once.
            return Documents.GetDocumentTypes().Single(x => x.Id.Equals(id));
        }

        public DocumentItem Item(Product product, decimal quantity, decimal discountPercent = 0)
        {
            // The line price is the product's list price, and discountPercent becomes a percent
            // discount. For example, Bread 2 × 1.00 with 10 gives 1.80.
            var item = new DocumentItem { Product = product, Quantity = quantity, Price = product.Price, Discount = new Discount(discountPercent, DiscountType.Percent, DiscountApplyRule.Default) };
            // Taxes are copied from the product so that the stored line carries them.
            item.Taxes.AddRange(product.Taxes);
            return item;
        }

        /// <summary>
        /// A document of the given type dated <paramref name="date"/>, paid in full with <paramref name="paymentType"/>.
        /// </summary>
        public Document Document(long typeId, DateTime date, PaymentType paymentType, params DocumentItem[] items)
        {
            // Every date field gets the same value, so searches and reports by date place the
            // document on that day and hour.
            var document = new Document
            {
                DocumentType = Type(typeId),
                User = Admin,
                Warehouse = Warehouse,
                Date = date,
                StockDate = date,
                DueDate = date,
                DateCreated = date,
                Discount = new Discount(0, DiscountType.Percent, DiscountApplyRule.Default),
                PaidStatus = PaidStatus.Unpaid
            };
            document.Items.AddRange(items);
            // Total is the sum of the line totals. With a null payment type no payment is added
            // and the document stays Unpaid, as the purchases and counts below use it.
            document.Total = items.Sum(x => x.Total);

            if (paymentType != null)
            {
                // The single payment covers the whole total.
                document.Payments.Add(new Payment(paymentType, document.Total) { Date = date, DateCreated = date });
            }

            return document;
        }

        public Document Insert(long typeId, DateTime date, PaymentType paymentType, params DocumentItem[] items)
        {
            // Builds and saves in one step. Tests that must set a customer, user or reference
            // number first call Document and InsertDocument themselves.
            var document = Document(typeId, date, paymentType, items);
            Documents.InsertDocument(document);
            return document;
        }

        /// <summary>Runs SQL on the file, for rows that no service writes.</summary>
        public void Execute(string sql)
        {
            using (var connector = new Brinevex.Data.SQLite.Connector(File))
            {
                // The inventory test passes two statements joined by a semicolon in one call.
                connector.Execute(sql, null, null);
            }
        }

        public void Dispose()
        {
            // Only Documents stays open for the Shop's lifetime, so it is the only thing disposed
            // here.
            Documents.Dispose();
        }
    }

    public class DocumentTests
    {
        /// <summary>
        /// Nine in the morning today, so documents fall on today's date, and the year in the
        /// numbers comes from it.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today.AddHours(9);

        [Fact]
        public void DocumentsAreNumberedStoredAndDeletedWithTheCounter()
        {
            using (var shop = new Shop())
            {
                // Both inserts are type 2 and share the sales counter.
                var a = shop.Insert(2, Today, shop.Cash, shop.Item(shop.Cola, 4));
                var b = shop.Insert(2, Today, shop.Card, shop.Item(shop.Cola, 1), shop.Item(shop.Bread, 2));

                // A number is the prefix, the year and a six-digit counter; the first sale gets
                // 000001.
                Assert.Equal("SAL-" + Today.Year + "-000001", a.Number);
                Assert.Equal("SAL-" + Today.Year + "-000002", b.Number);
                Assert.Equal(2, shop.Documents.GetDefaultSalesDocumentCounter());
                // With no arguments this gives the highest document id, which is 2 after two
                // inserts.
                Assert.Equal(2, shop.Documents.GetLastDocumentId());
                Assert.NotNull(a.Items[0].Id);
                Assert.NotNull(a.Payments[0].Id);

                var read = shop.Documents.GetDocument(a.Id);
                Assert.Equal(a.Number, read.Number);
                // 4 × 2.50 = 10.00.
                Assert.Equal(10m, read.Total);
                Assert.Equal(4m, read.Items.Single().Quantity);
                Assert.Equal(shop.Vat.Id, read.Items.Single().Taxes.Single().Id);
                Assert.Equal(new[] { "Cash:10" }, read.Payments.Select(x => x.PaymentType.Name + ":" + x.Amount.ToString("0.##")));

                // 10.00 with 25 % tax included holds 2.00 of tax; Bread carries none.
                Assert.Equal(2m, Math.Round(shop.Documents.GetDocumentTaxes(a.Id).Single().Value, 2));
                // b holds Cola 1 × 2.50 with 0.50 of tax and Bread 2 × 1.00 with none, so it has
                // one tax row of 0.50.
                Assert.Equal(0.5m, Math.Round(shop.Documents.GetDocumentTaxes(b.Id).Single().Value, 2));
                // The tax counts as used because stored lines reference it.
                Assert.True(shop.Documents.IsTaxUsed(shop.Vat.Id));

                // Deleting a document that is not the last of its type keeps the counter; deleting the last steps it back.
                shop.Documents.DeleteDocument(a);
                Assert.Equal(2, shop.Documents.GetDefaultSalesDocumentCounter());
                shop.Documents.DeleteDocument(b);
                // Deleting b, the last sale, steps the counter from 2 back to 1.
                Assert.Equal(1, shop.Documents.GetDefaultSalesDocumentCounter());
                Assert.Null(shop.Documents.GetDocument(b.Id));
                // Filtered to type 2 and this year, null means no sales of that type remain.
                Assert.Null(shop.Documents.GetLastDocumentId(2L, Today.Year));
                // With the counter back at 1, the next sale reuses 000002.
                Assert.Equal("SAL-" + Today.Year + "-000002", shop.Insert(2, Today, shop.Cash, shop.Item(shop.Bread, 1)).Number);
            }
        }

        [Fact]
        public void UpdateRewritesItemsTaxesAndPayments()
        {
            using (var shop = new Shop())
            {
                var document = shop.Insert(2, Today, shop.Cash, shop.Item(shop.Cola, 4), shop.Item(shop.Bread, 2));
                // Cash is lowered from 12.00 (4 × 2.50 + 2 × 1.00) to 10, and a Card payment of 2
                // is added. Both come back as separate rows.
                document.Payments[0].Amount = 10;
                document.Payments.Add(new Payment(shop.Card, 2) { Date = Today, DateCreated = Today });
                shop.Documents.UpdateDocument(document);
                // Sorted here, so only the set of payments is compared and not the read order.
                Assert.Equal(new[] { "Card:2", "Cash:10" }, shop.Documents.GetDocument(document.Id).Payments.Select(x => x.PaymentType.Name + ":" + x.Amount.ToString("0.##")).OrderBy(x => x));

                // Cola goes from 4 to 2, Bread is removed and a new Bread line of 3 is added; Card is removed.
                document.Items[0].Quantity = 2;
                document.Items.RemoveAt(1);
                document.Items.Add(shop.Item(shop.Bread, 3));
                // The total is set by hand: Cola 2 × 2.50 + Bread 3 × 1.00 = 8.00.
                document.Total = 8;
                document.Note = "changed";
                document.Payments.RemoveAt(1);
                document.Payments[0].Amount = 8;
                // The update removes the dropped line and payment, changes Cola's quantity and
                // inserts the new Bread line.
                shop.Documents.UpdateDocument(document);

                var read = shop.Documents.GetDocument(document.Id);
                Assert.Equal(8m, read.Total);
                Assert.Equal("changed", read.Note);
                Assert.Equal(new[] { "Bread:3", "Cola:2" }, read.Items.Select(x => x.Product.Name + ":" + x.Quantity.ToString("0.##")).OrderBy(x => x));
                Assert.Equal(new[] { "Cash:8" }, read.Payments.Select(x => x.PaymentType.Name + ":" + x.Amount.ToString("0.##")));
                // The tax is recomputed from the new quantity: 5.00 with 25 % included holds 1.00.
                Assert.Equal(1m, Math.Round(shop.Documents.GetDocumentTaxes(document.Id).Single().Value, 2));
            }
        }

        [Fact]
        public void SearchFiltersCustomerAndPaidStatus()
        {
            using (var shop = new Shop())
            using (var users = new UserService(shop.File))
            using (var customers = new CustomerService(shop.File))
            {
                // A second user, used to check the user filter.
                var ana = new User { FirstName = "Ana", AccessLevel = 1, IsEnabled = true, Password = "a" };
                users.Save(ana);
                var big = new Customer { Name = "Big", IsEnabled = true, IsCustomer = true };
                customers.Save(big);

                // Today's sale carries reference R-1, the refund is dated yesterday and made by
                // Ana, and the purchase and count are two days back with no payment.
                var sale = shop.Document(2, Today, shop.Cash, shop.Item(shop.Cola, 1));
                sale.ReferenceDocumentNumber = "R-1";
                shop.Documents.InsertDocument(sale);
                var refund = shop.Document(4, Today.AddDays(-1), shop.Cash, shop.Item(shop.Bread, 1));
                refund.User = ana;
                shop.Documents.InsertDocument(refund);
                var purchase = shop.Insert(1, Today.AddDays(-2), null, shop.Item(shop.Bread, 5));
                // One hour after the purchase, so in the date-ordered results below the purchase
                // comes before the count.
                shop.Insert(3, Today.AddDays(-2).AddHours(1), null, shop.Item(shop.Bread, 5));

                var updated = shop.Documents.GetDocument(sale.Id).DateUpdated;
                // Changing the customer leaves DateUpdated as it was, whereas setting the paid
                // status moves it forward.
                shop.Documents.ChangeCustomer(sale, big);
                Assert.Equal(big.Id, shop.Documents.GetDocument(sale.Id).Customer.Id);
                Assert.Equal(updated, shop.Documents.GetDocument(sale.Id).DateUpdated);
                shop.Documents.SetPaidStatus(refund.Id, PaidStatus.Paid);
                Assert.True(shop.Documents.GetDocument(refund.Id).DateUpdated > refund.DateCreated);

                // Joins the type codes of the matches, so each filter is checked with one string.
                Func<DocumentSearchParameters, string> search = p => string.Join(",", shop.Documents.GetDocuments(p).Select(x => x.DocumentType.Code));
                Assert.Equal("SAL", search(new DocumentSearchParameters { Customer = big }));
                Assert.Equal("REF", search(new DocumentSearchParameters { PaidStatus = PaidStatus.Paid }));
                // Spaces around the number are trimmed before matching.
                Assert.Equal("SAL", search(new DocumentSearchParameters { DocumentNumber = " " + sale.Number + " " }));
                Assert.Equal("SAL", search(new DocumentSearchParameters { ReferenceDocumentNumber = "R-1" }));
                Assert.Equal("REF", search(new DocumentSearchParameters { DocumentType = shop.Type(4) }));
                // The sales category holds types 2 and 4.
                Assert.Equal("REF,SAL", search(new DocumentSearchParameters { DocumentCategory = shop.Documents.SalesDocumentCategory }));
                Assert.Equal("REF", search(new DocumentSearchParameters { User = ana }));
                // Today's midnight to the next one catches only the sale, since the refund is
                // dated yesterday.
                Assert.Equal("SAL", search(new DocumentSearchParameters { Start = Today.Date, End = Today.Date.AddDays(1) }));
                // Bread appears in the purchase, the count and the refund; the sale has only Cola.
                Assert.Equal("PUR,INV,REF", search(new DocumentSearchParameters { Product = shop.Bread }));
                Assert.Equal(4, shop.Documents.GetDocuments(new DocumentSearchParameters()).Count());
                // Neither overload returns the purchase or the count, though both fall inside the
                // range. The sale, dated exactly at the end time, is included.
                Assert.Equal("REF", string.Join(",", shop.Documents.GetDocuments(ana, null, Today.AddDays(-3), Today).Select(x => x.DocumentType.Code)));
                Assert.Equal("REF,SAL", string.Join(",", shop.Documents.GetDocuments(null, Today.AddDays(-3), Today).Select(x => x.DocumentType.Code)));

                // Only Bread has a purchase, so two ids give one row with the purchase date.
                var purchaseDate = shop.Documents.GetLastPurchaseDate(new object[] { shop.Bread.Id, shop.Cola.Id }).Single();
                Assert.Equal(shop.Bread.Id, purchaseDate.Id);
                Assert.Equal(purchase.Date, purchaseDate.Date);
                Assert.Equal(1, shop.Documents.GetNumberOfInventoryCounts());
                // Every type of the inventory category counts, not only type 3.
                shop.Execute("INSERT INTO DocumentType SELECT 5, 'IN2', Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId FROM DocumentType WHERE Id = 3; UPDATE Document SET DocumentTypeId = 5 WHERE DocumentTypeId = 3");
                Assert.Equal(1, shop.Documents.GetNumberOfInventoryCounts());
            }
        }

        [Fact]
        public void TypesCategoriesAndCounters()
        {
            using (var shop = new Shop())
            {
                // A new file has three categories with ids 1 to 3 and four types.
                Assert.Equal(new object[] { 1L, 2L, 3L }, shop.Documents.GetDocumentCategories().Select(x => x.Id).OrderBy(x => x));
                Assert.Equal(new[] { "REF", "SAL" }, shop.Documents.SalesDocumentCategory.DocumentTypes.Select(x => x.Code).OrderBy(x => x));
                Assert.Equal(1L, shop.Documents.GetPurchaseDocumentCategory().Id);
                Assert.Equal(3L, shop.Documents.GetInventoryCountDocumentCategory().Id);
                Assert.Equal("SAL", shop.Documents.GetDefaultDocumentType().Code);
                Assert.Equal("REF", shop.Documents.GetDefaultRefundDocumentType().Code);
                Assert.Equal(4, shop.Documents.GetDocumentTypes().Count());

                // Each call returns the next receipt number as text, starting at "1".
                Assert.Equal("1", shop.Documents.GetNextCashReceiptNumber());
                Assert.Equal("2", shop.Documents.GetNextCashReceiptNumber());

                shop.Documents.SaveDefaultDocumentCounter(41);
                Assert.Equal(41, shop.Documents.GetDefaultSalesDocumentCounter());
                var next = shop.Document(2, DateTime.Today, shop.Cash);
                // The next number uses counter + 1 = 42 without storing it, so the counter stays
                // at 41.
                Assert.Equal("SAL-" + DateTime.Today.Year + "-000042", shop.Documents.GetNextDocumentNumber(next));
                Assert.Equal(41, shop.Documents.GetDefaultSalesDocumentCounter());

                // An imported document keeps its number and still moves the counter.
                next.IsImported = true;
                next.Number = "OLD-7";
                // IsImported keeps "OLD-7" in place of a generated number, yet the insert still
                // moves the counter to 42.
                shop.Documents.InsertDocument(next);
                Assert.Equal("OLD-7", shop.Documents.GetDocument(next.Id).Number);
                Assert.Equal(42, shop.Documents.GetDefaultSalesDocumentCounter());
            }
        }

        [Fact]
        public void PaymentTypesAreSavedFoundAndOnlyUnusedOnesDeleted()
        {
            using (var shop = new Shop())
            {
                // Every flag is true except MarkAsPaid, so the read-back checks each column on its
                // own.
                var voucher = new PaymentType { Name = "Voucher", Code = "V", ShortcutKey = "F9", Ordinal = 1, IsCustomerRequired = true, IsFiscal = true, IsChangeAllowed = true, IsQuickPayment = true, OpenCashDrawer = true, IsEnabled = true };
                shop.Documents.SavePaymentType(voucher);
                Assert.NotNull(voucher.Id);
                voucher.Name = "Gift voucher";
                shop.Documents.SavePaymentType(voucher);

                // Ordered by Ordinal, then Id.
                Assert.Equal(new[] { "Card", "Gift voucher", "Cash" }, shop.Documents.GetPaymentTypes().Select(x => x.Name));
                // The shortcut lookup ignores case: "f9" finds "F9".
                var read = shop.Documents.GetPaymentTypeByShortcutKey("f9");
                Assert.Equal(voucher.Id, read.Id);
                Assert.Equal(new object[] { "Gift voucher", "V", "F9", 1, true, true, true, true, true, true, false },
                    new object[] { read.Name, read.Code, read.ShortcutKey, read.Ordinal, read.IsCustomerRequired, read.IsFiscal, read.IsChangeAllowed, read.IsQuickPayment, read.OpenCashDrawer, read.IsEnabled, read.MarkAsPaid });
                Assert.Null(shop.Documents.GetPaymentTypeByShortcutKey("F1"));

                shop.Insert(2, Today, shop.Cash, shop.Item(shop.Cola, 1));
                // Cash is used by a stored payment, so deleting it throws, while the unused
                // voucher can be deleted.
                Assert.Throws<DataViolationException>(() => shop.Documents.DeletePaymentType(shop.Cash));
                shop.Documents.DeletePaymentType(voucher);
                Assert.Equal(new[] { "Card", "Cash" }, shop.Documents.GetPaymentTypes().Select(x => x.Name));
            }
        }

        [Fact]
        public void ShiftReportsSumOpenPaymentsAndClockOutClosesThem()
        {
            using (var shop = new Shop())
            using (var users = new UserService(shop.File))
            {
                var ana = new User { FirstName = "Ana", AccessLevel = 1, IsEnabled = true, Password = "a" };
                users.Save(ana);

                // Sale Cash 10, sale Card 3, refund Cash 2.50 and purchase Cash 22.50, all by
                // Admin, then a sale of Cash 2 by Ana.
                shop.Insert(2, Today, shop.Cash, shop.Item(shop.Cola, 4));
                shop.Insert(2, Today, shop.Card, shop.Item(shop.Bread, 3));
                shop.Insert(4, Today, shop.Cash, shop.Item(shop.Cola, 1));
                shop.Insert(1, Today, shop.Cash, shop.Item(shop.Cola, 9));
                var anaSale = shop.Document(2, Today, shop.Cash, shop.Item(shop.Bread, 2));
                anaSale.User = ana;
                shop.Documents.InsertDocument(anaSale);

                // Refunds count negative and purchases not at all: Cash 10 - 2.50.
                Func<ShiftReport, string> text = r => string.Join(",", r.Payments.Select(x => x.PaymentType.Name + ":" + x.Amount.ToString("0.##")));
                // The argument is the user id. Cash is 10 − 2.50 = 7.5, Card is 3 × 1.00 and the
                // purchase's 22.50 is left out.
                Assert.Equal("Card:3,Cash:7.5", text(shop.Documents.GetShiftReport(1L)));
                // There is one report per user with open payments: Admin, then Ana.
                Assert.Equal(new[] { "Card:3,Cash:7.5", "Cash:2" }, shop.Documents.GetShiftReports().Select(text));
                Assert.Equal(new[] { "Card:3,Cash:7.5", "Cash:2" }, shop.Documents.GetShiftReports(Today).Select(text));
                // Nothing was dated yesterday, so that day has no reports.
                Assert.Empty(shop.Documents.GetShiftReports(Today.AddDays(-1)));

                // Clocks out user 1; afterwards only Ana still has an open shift.
                shop.Documents.ClockOut(null, new object[] { 1L });
                Assert.Null(shop.Documents.GetShiftReport(1L));
                Assert.Equal(new[] { "Ana" }, shop.Documents.GetShiftReports().Select(x => x.User.FirstName));
                // The report by date still counts clocked-out documents.
                Assert.Equal(2, shop.Documents.GetUserTotalShiftReports(Today).Count());
            }
        }
    }
}

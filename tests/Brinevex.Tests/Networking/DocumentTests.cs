/*
 * Drives the document service against SQL Server through the Shop helper: numbering and counters,
 * insert, update and delete with taxes, search filters, small reads and writes, payment types and
 * shift reports. Each fact creates Shop first. Its constructor connects, registers a
 * DocumentNumberService in the container and saves the Cash payment type that Insert pays with.
 * New builds a document priced and totalled from its products, and Insert stores it. Facts that
 * need a customer, another register or no payment build with New and insert the document
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;
using Xunit;

namespace Brinevex.Tests.Networking
{
    /// <summary>
    /// Documents written through the Networking DocumentService on a new database: the host's
    /// registrations, a cash payment type and helpers that build priced documents.
    /// </summary>
    internal class Shop
    {
        public readonly DocumentService Documents = new DocumentService();
        public readonly ProductService Products = new ProductService();
        /// <summary>
        /// Cash has MarkAsPaid set and gets its Id when the constructor saves it.
        /// </summary>
        public readonly PaymentType Cash = new PaymentType { Name = "Cash", ShortcutKey = "C", IsEnabled = true, MarkAsPaid = true };

        public Shop()
        {
            SqlServerDatabase.Connect();
            BrinevexContainer.Register<IDocumentNumberService>(new DocumentNumberService());
            // Saving Cash here gives it an Id before any Insert pays with it.
            Documents.SavePaymentType(Cash);
        }

        /// <summary>
        /// First throws if no stored type has the code. The facts use SAL, REF, PUR and INV.
        /// </summary>
        public DocumentType Type(string code)
        {
            return Documents.GetDocumentTypes().First(x => x.Code == code);
        }

        /// <summary>
        /// Only taxes without an Id are saved, so a tax already stored is not inserted again. The
        /// product Code is the lower-cased name, "tea" for "Tea", and prices are tax inclusive.
        /// </summary>
        public Product Product(string name, decimal price, params Tax[] taxes)
        {
            foreach (var tax in taxes.Where(x => x.Id == null))
            {
                Products.SaveTax(tax);
            }
            var product = new Product { Name = name, Code = name.ToLower(), Price = price, IsEnabled = true, IsTaxInclusivePrice = true, Taxes = new TaxList(taxes) };
            Products.Save(product);
            return product;
        }

        /// <summary>A document of the given type with one item per (product, quantity), paid in full in cash unless told otherwise.</summary>
        public Document New(string typeCode, DateTime date, PaymentType payment, params (Product Product, decimal Quantity)[] lines)
        {
            // User and warehouse are referenced by Id 1. All four dates take the given date, and
            // no document discount applies.
            var document = new Document
            {
                DocumentType = Type(typeCode),
                User = new User { Id = 1 },
                Warehouse = new Warehouse { Id = 1 },
                Date = date, StockDate = date, DueDate = date, DateCreated = date,
                Discount = new Discount(0, DiscountType.Percent, DiscountApplyRule.Default)
            };
            foreach (var line in lines)
            {
                document.Items.Add(new DocumentItem
                {
                    Product = line.Product, Quantity = line.Quantity, Price = line.Product.Price,
                    Discount = new Discount(0, DiscountType.Percent, DiscountApplyRule.Default), Taxes = line.Product.Taxes.ToList()
                });
            }
            // The total sums the item totals, for example 2 × 12.2 + 4 × 0.5 = 26.4 in the first
            // fact.
            document.Total = document.Items.Sum(x => x.Total);
            // A null payment type leaves the document unpaid. Purchases, counts and lines copied
            // into another document are built this way.
            if (payment != null)
            {
                document.Payments.Add(new Payment(payment, document.Total) { Date = date, DateCreated = date });
            }
            return document;
        }

        public Document Insert(string typeCode, DateTime date, params (Product, decimal)[] lines)
        {
            // Insert always pays in full with Cash.
            var document = New(typeCode, date, Cash, lines);
            Documents.InsertDocument(document);
            return document;
        }

        /// <summary>Runs SQL on the database, for rows that no service writes.</summary>
        public void Execute(string sql)
        {
            // The Connector is disposed as soon as the single statement has run.
            using (var connector = new Brinevex.Data.Connector())
            {
                connector.Execute(sql);
            }
        }
    }

    public class DocumentTests
    {
        [Fact]
        public void Documents_AreNumberedInsertedWithTaxesUpdatedAndDeleted_CounterStepsBack()
        {
            var shop = new Shop();
            var year = DateTime.Today.Year;
            var tea = shop.Product("Tea", 12.2m, new Tax { Name = "VAT", Code = "A", Rate = 22m, IsEnabled = true });
            var bag = shop.Product("Bag", 0.5m, new Tax { Name = "Eco", Code = "E", Rate = 0.1m, IsFixed = true, IsEnabled = true });

            var sale = shop.Insert("SAL", DateTime.Today, (tea, 2m), (bag, 4m));
            // Numbers join the type code, the year and a six-digit counter. The first sale gets
            // counter 1 and is stamped with register 1.
            Assert.Equal("SAL-" + year + "-000001", sale.Number);
            Assert.Equal(1, sale.CashRegister.Id);
            Assert.Equal(1, shop.Documents.GetDefaultSalesDocumentCounter());

            var stored = shop.Documents.GetDocument(sale.Id);
            Assert.Equal(26.4m, stored.Total);
            Assert.Equal(1, stored.CashRegister.Id);
            Assert.Equal(new[] { 2m, 4m }, stored.Items.OrderBy(x => x.Product.Name == "Bag").Select(x => x.Quantity));
            Assert.Equal(26.4m, Assert.Single(stored.Payments).Amount);
            // The VAT included in 24.4 is 24.4 × 22 / 122 = 4.4. The fixed Eco tax is 0.1 per bag,
            // 4 × 0.1 = 0.4. The third argument compares to 6 decimal places.
            var taxes = shop.Documents.GetDocumentTaxes(sale.Id).ToDictionary(x => x.Tax.Name, x => x.Value);
            Assert.Equal(4.4m, taxes["VAT"], 6);
            Assert.Equal(0.4m, taxes["Eco"], 6);

            // Update: one tea less, the bag line removed, a new bag line, the payment rewritten.
            var teaItemId = stored.Items.Single(x => x.Product.Name == "Tea").Id;
            stored.Items.RemoveAll(x => x.Product.Name == "Bag");
            stored.Items.Single().Quantity = 1m;
            // The new bag line is taken from a throw-away unpaid document, so it arrives as a new
            // item, while the kept tea line must keep its Id.
            stored.Items.Add(shop.New("SAL", DateTime.Today, null, (bag, 2m)).Items[0]);
            // 1 × 12.2 + 2 × 0.5 = 13.2, and the payment is set to the same amount.
            stored.Total = 13.2m;
            stored.Note = "Changed";
            stored.Payments[0].Amount = 13.2m;
            shop.Documents.UpdateDocument(stored);

            var updated = shop.Documents.GetDocument(sale.Id);
            Assert.Equal("Changed", updated.Note);
            Assert.Equal(13.2m, updated.Total);
            Assert.Equal(teaItemId, updated.Items.Single(x => x.Product.Name == "Tea").Id);
            Assert.Equal(2m, updated.Items.Single(x => x.Product.Name == "Bag").Quantity);
            Assert.Equal(13.2m, Assert.Single(updated.Payments).Amount);
            taxes = shop.Documents.GetDocumentTaxes(sale.Id).ToDictionary(x => x.Tax.Name, x => x.Value);
            // VAT is now 12.2 × 22 / 122 = 2.2 and Eco is 2 × 0.1 = 0.2.
            Assert.Equal(2.2m, taxes["VAT"], 6);
            Assert.Equal(0.2m, taxes["Eco"], 6);

            // Deleting a document that is not the last keeps the counter; deleting the last steps it back.
            var second = shop.Insert("SAL", DateTime.Today, (tea, 1m));
            var third = shop.Insert("SAL", DateTime.Today, (tea, 1m));
            Assert.Equal("SAL-" + year + "-000003", third.Number);
            // The counter stays at 3 after the middle document is deleted. It falls to 2 after the
            // last one is deleted, so the next number reuses 000003.
            shop.Documents.DeleteDocument(second);
            Assert.Null(shop.Documents.GetDocument(second.Id));
            Assert.Equal(3, shop.Documents.GetDefaultSalesDocumentCounter());
            shop.Documents.DeleteDocument(third);
            Assert.Equal(2, shop.Documents.GetDefaultSalesDocumentCounter());
            Assert.Equal("SAL-" + year + "-000003", shop.Documents.GetNextDocumentNumber(shop.New("SAL", DateTime.Today, null)));
        }

        [Fact]
        public void Documents_AreFoundByEachFilter_AndTheSmallReadsAndWritesWork()
        {
            var shop = new Shop();
            var customers = new CustomerService();
            var acme = new Customer { Name = "Acme", IsEnabled = true, IsCustomer = true };
            customers.Save(acme);
            var vat = new Tax { Name = "VAT", Code = "A", Rate = 22m, IsEnabled = true };
            var tea = shop.Product("Tea", 2m, vat);
            var bag = shop.Product("Bag", 1m);
            // A fixed date keeps the date filters and the year lookup stable. Documents fall on
            // day, day + 1 and day + 2.
            var day = new DateTime(2024, 3, 5);

            var sale = shop.New("SAL", day, shop.Cash, (tea, 1m));
            sale.Customer = acme;
            sale.PaidStatus = PaidStatus.Unpaid;
            shop.Documents.InsertDocument(sale);
            var purchase = shop.New("PUR", day.AddDays(1), null, (bag, 5m));
            purchase.ReferenceDocumentNumber = "R-1";
            shop.Documents.InsertDocument(purchase);
            var count = shop.New("INV", day.AddDays(2), null, (bag, 5m));
            shop.Documents.InsertDocument(count);
            // The purchase has no register after insert while the sale has register 1, so the
            // register filter finds only the sale.
            Assert.Null(purchase.CashRegister);

            // find reduces each search to ids and compares them in the order GetDocuments returns
            // them.
            Func<DocumentSearchParameters, IEnumerable<object>> find = x => shop.Documents.GetDocuments(x).Select(d => d.Id);
            Assert.Equal(new[] { sale.Id }, find(new DocumentSearchParameters { Customer = acme }));
            // Spaces around the searched number do not stop the match.
            Assert.Equal(new[] { sale.Id }, find(new DocumentSearchParameters { DocumentNumber = " " + sale.Number + " " }));
            Assert.Equal(new[] { purchase.Id }, find(new DocumentSearchParameters { ReferenceDocumentNumber = "R-1" }));
            Assert.Equal(new[] { count.Id }, find(new DocumentSearchParameters { DocumentType = shop.Type("INV") }));
            Assert.Equal(new[] { sale.Id }, find(new DocumentSearchParameters { DocumentCategory = shop.Documents.SalesDocumentCategory }));
            Assert.Equal(new[] { sale.Id }, find(new DocumentSearchParameters { CashRegister = new CashRegister { Id = 1 } }));
            Assert.Equal(new[] { sale.Id }, find(new DocumentSearchParameters { PaidStatus = PaidStatus.Unpaid }));
            Assert.Equal(new[] { purchase.Id, count.Id }, find(new DocumentSearchParameters { Product = bag }));
            // Start and End include their own days: day to day + 1 finds the sale and the purchase
            // but not the count on day + 2.
            Assert.Equal(new[] { sale.Id, purchase.Id }, find(new DocumentSearchParameters { Start = day, End = day.AddDays(1) }));
            Assert.Equal(3, find(new DocumentSearchParameters { User = new User { Id = 1 } }).Count());
            Assert.Empty(find(new DocumentSearchParameters { User = new User { Id = 2 } }));
            Assert.Equal(new[] { sale.Id }, shop.Documents.GetDocuments(new CashRegister { Id = 1 }, day, day).Select(x => x.Id));

            shop.Documents.ChangeCustomer(sale, new Customer { Id = 1 });
            shop.Documents.SetPaidStatus(sale.Id, PaidStatus.Paid);
            // DateUpdated reads later than the 2024 document date after these writes.
            var stored = shop.Documents.GetDocument(sale.Id);
            Assert.Equal(1, stored.Customer.Id);
            Assert.Equal(PaidStatus.Paid, stored.PaidStatus);
            Assert.True(stored.DateUpdated > day);

            // Only bag was purchased, so only its id comes back, dated day + 1.
            var lastPurchase = Assert.Single(shop.Documents.GetLastPurchaseDate(new[] { tea.Id, bag.Id }));
            Assert.Equal(bag.Id, lastPurchase.Id);
            Assert.Equal(day.AddDays(1), lastPurchase.Date);
            Assert.Equal(1, shop.Documents.GetNumberOfInventoryCounts());
            Assert.True(shop.Documents.IsTaxUsed(vat.Id));
            Assert.Equal(count.Id, shop.Documents.GetLastDocumentId());
            // With arguments 1 and 2024 the last id is the purchase, not the count that was
            // inserted after it.
            Assert.Equal(purchase.Id, shop.Documents.GetLastDocumentId(1, 2024));

            // Four document types and categories 1 to 3 are stored, with purchases in category 1,
            // inventory counts in category 3 and two types in the sales category.
            Assert.Equal(4, shop.Documents.GetDocumentTypes().Count());
            Assert.Equal("SAL", shop.Documents.GetDefaultDocumentType().Code);
            Assert.Equal("REF", shop.Documents.GetDefaultRefundDocumentType().Code);
            Assert.Equal(new object[] { 1, 2, 3 }, shop.Documents.GetDocumentCategories().Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(2, shop.Documents.SalesDocumentCategory.DocumentTypes.Count());
            Assert.Equal(1, shop.Documents.GetPurchaseDocumentCategory().Id);
            Assert.Equal(3, shop.Documents.GetInventoryCountDocumentCategory().Id);

            // Cash receipt numbers start at "1" and go up by one per call.
            Assert.Equal("1", shop.Documents.GetNextCashReceiptNumber());
            Assert.Equal("2", shop.Documents.GetNextCashReceiptNumber());
            // Registers taking numbers at the same time each get their own.
            var receipts = new System.Collections.Concurrent.ConcurrentBag<string>();
            // 40 parallel calls must yield 40 distinct numbers, and any repeat would shrink the
            // Distinct count.
            System.Threading.Tasks.Parallel.For(0, 40, i => receipts.Add(shop.Documents.GetNextCashReceiptNumber()));
            Assert.Equal(40, receipts.Distinct().Count());
            // Setting the counter to 41 makes the next document number end in 000042.
            shop.Documents.SaveDefaultDocumentCounter(41);
            Assert.Equal(41, shop.Documents.GetDefaultSalesDocumentCounter());
            Assert.EndsWith("-000042", shop.Documents.GetNextDocumentNumber(shop.New("SAL", DateTime.Today, null)));

            // Every type of the inventory category counts, not only type 3.
            shop.Execute("INSERT INTO DocumentType SELECT 5, N'IN2', Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId FROM DocumentType WHERE Id = 3; UPDATE Document SET DocumentTypeId = 5 WHERE DocumentTypeId = 3");
            Assert.Equal(1, shop.Documents.GetNumberOfInventoryCounts());
        }

        [Fact]
        public void PaymentTypes_AreSavedReadAndDeleted_ButNotWhenUsed()
        {
            var shop = new Shop();
            var card = new PaymentType { Name = "Card", Code = "CRD", ShortcutKey = "K", IsFiscal = true, IsChangeAllowed = true, Ordinal = 2, IsEnabled = true, IsQuickPayment = true, OpenCashDrawer = true, IsCustomerRequired = true, IsSlipRequired = true };
            shop.Documents.SavePaymentType(card);

            // Lookup by shortcut key ignores case: "k" finds the type saved with "K".
            var stored = shop.Documents.GetPaymentTypeByShortcutKey("k");
            Assert.Equal(card.Id, stored.Id);
            Assert.Equal(new object[] { "CRD", true, true, 2, true, true, true, true, false, false },
                new object[] { stored.Code, stored.IsFiscal, stored.IsChangeAllowed, stored.Ordinal, stored.IsEnabled, stored.IsQuickPayment, stored.OpenCashDrawer, stored.IsCustomerRequired, stored.MarkAsPaid, stored.IsSlipRequired });
            // Card with Ordinal 2 lists after Cash. Once renamed with Ordinal -1 it lists before
            // Cash.
            Assert.Equal(new[] { "Cash", "Card" }, shop.Documents.GetPaymentTypes().Select(x => x.Name));

            stored.Name = "Debit card";
            stored.Ordinal = -1;
            shop.Documents.SavePaymentType(stored);
            Assert.Equal(new[] { "Debit card", "Cash" }, shop.Documents.GetPaymentTypes().Select(x => x.Name));

            shop.Insert("SAL", DateTime.Today, (shop.Product("Tea", 2m), 1m));
            // The sale just inserted uses Cash, so deleting Cash throws. Card is unused and is
            // deleted.
            Assert.Throws<DataViolationException>(() => shop.Documents.DeletePaymentType(shop.Cash));
            shop.Documents.DeletePaymentType(stored);
            Assert.Null(shop.Documents.GetPaymentTypeByShortcutKey("K"));
            Assert.Single(shop.Documents.GetPaymentTypes());
        }

        [Fact]
        public void ShiftReports_SumTheOpenPaymentsOfTheCurrentRegister_UntilClockOut()
        {
            var shop = new Shop();
            var tea = shop.Product("Tea", 10m);
            var till2 = new CashRegister { Name = "Till 2" };
            new CashRegisterService().Insert(till2);
            var day = DateTime.Today.AddHours(9);

            // The sale of 10 × 10 = 100 less the refund of 3 × 10 = 30 gives 70 on register 1. The
            // 50 sold on Till 2 is not counted.
            shop.Insert("SAL", day, (tea, 10m));
            shop.Insert("REF", day, (tea, 3m));
            var other = shop.New("SAL", day, shop.Cash, (tea, 5m));
            other.CashRegister = till2;
            shop.Documents.InsertDocument(other);

            var report = shop.Documents.GetShiftReport(1);
            // User 1 reads back with first name "Admin".
            Assert.Equal("Admin", report.User.FirstName);
            var payment = Assert.Single(report.Payments);
            Assert.Equal("Cash", payment.PaymentType.Name);
            Assert.Equal(70m, payment.Amount);
            Assert.Equal(70m, Assert.Single(Assert.Single(shop.Documents.GetShiftReports()).Payments).Amount);
            // A start one minute after the documents' 9:00 time finds no shift report.
            Assert.Empty(shop.Documents.GetShiftReports(day.AddMinutes(1)));

            // Clocking out on the other register leaves this register's shift open.
            shop.Documents.ClockOut(till2, new object[] { 1 });
            Assert.Equal(70m, Assert.Single(shop.Documents.GetShiftReport(1).Payments).Amount);
            // Clocking out register 1 for user 1 closes the shift, so no open report remains, yet
            // the user's day total still holds 70.
            shop.Documents.ClockOut(new CashRegister { Id = 1 }, new object[] { 1 });
            Assert.Null(shop.Documents.GetShiftReport(1));
            Assert.Empty(shop.Documents.GetShiftReports());
            Assert.Equal(70m, Assert.Single(Assert.Single(shop.Documents.GetUserTotalShiftReports(day)).Payments).Amount);
        }
    }
}

/*
 * Checks the local stock service against a shop database file: quantities kept from documents,
 * rebuilt by a reset, changed directly and read at a date; item listing with filters; and
 * per-warehouse history and inventory counts. Each test opens a Shop and a StockService on the
 * same file. Documents are inserted through the shop and read back through the service. Movements
 * builds the cola scenario that the first and third tests share.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Stock.Local.Services;
using System;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class StockTests
    {
        /// <summary>
        /// The base date for every movement; documents sit on whole days after it, so the dated
        /// reads at half days fall between them.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 6, 1, 9, 0, 0);

        /// <summary>
        /// Cola: bought 10 (day 0), sold 3 (day 1), counted 8 while 5 were expected (day 2), sold 2 (day 3).
        /// </summary>
        private static Document[] Movements(Shop shop)
        {
            // The count item holds 8 counted against 5 expected, so in the kept quantity it adds
            // the difference, 3, rather than setting the stock to 8.
            var count = shop.Item(shop.Cola, 8);
            count.ExpectedQuantity = 5;
            // The first argument picks the kind of document named in the summary: 1 for the
            // purchase, 2 for both sales and 3 for the count. Only the sales carry a payment type.
            return new[]
            {
                shop.Insert(1, Day, null, shop.Item(shop.Cola, 10)),
                shop.Insert(2, Day.AddDays(1), shop.Cash, shop.Item(shop.Cola, 3)),
                shop.Insert(3, Day.AddDays(2), null, count),
                shop.Insert(2, Day.AddDays(3), shop.Cash, shop.Item(shop.Cola, 2))
            };
        }

        [Fact]
        public void QuantitiesAreKeptUpdatedResetAndDated()
        {
            using (var shop = new Shop())
            using (var stock = new StockService(shop.File))
            {
                // Inserting through the shop does not touch the kept quantity. It reads 0 until
                // the reset below rebuilds it from the movements.
                Movements(shop);

                // The count moves stock by counted minus expected: 10 - 3 + 3 - 2.
                Assert.Equal(0m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                // The single-product reset stores the rebuilt quantity and also returns it.
                Assert.Equal(8m, stock.ResetStockQuantities(shop.Cola.Id, 1L));
                Assert.Equal(8m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                // Direct updates add a delta to the kept quantity: cola goes 8 + 4 = 12, and
                // bread, which has no documents, goes 0 - 2 = -2.
                stock.UpdateStockQuantity(shop.Cola, shop.Warehouse, 4);
                stock.UpdateStockQuantity(shop.Bread, shop.Warehouse, -2);
                Assert.Equal(12m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                Assert.Equal(-2m, stock.GetStockQuantity(shop.Bread.Id, 1L));

                // The full reset rebuilds every product from documents alone, so both direct
                // updates are lost. Cola falls back to 8 and bread to 0.
                stock.ResetStockQuantities();
                Assert.Equal(8m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                Assert.Equal(0m, stock.GetStockQuantity(shop.Bread.Id, 1L));

                // At a date: the last count before it plus the movements after the count.
                Assert.Equal(0m, stock.GetStockQuantity(shop.Cola.Id, 1L, Day));
                // Before the count the read is 10 - 3 = 7. Just after it, the read is the counted
                // 8 itself, not 7 + 3. On day 5 it is 8 - 2 = 6. The purchase dated exactly at Day
                // is not counted, so the read at Day is 0.
                Assert.Equal(7m, stock.GetStockQuantity(shop.Cola.Id, 1L, Day.AddDays(1.5)));
                Assert.Equal(8m, stock.GetStockQuantity(shop.Cola.Id, 1L, Day.AddDays(2.5)));
                Assert.Equal(6m, stock.GetStockQuantity(shop.Cola.Id, 1L, Day.AddDays(5)));

                // A service on another file leaves this one on its own file.
                using (var other = new Shop())
                using (new StockService(other.File))
                {
                    // Each service keeps its own file, so cola still reads this shop's 8 after
                    // another service opens.
                    Assert.Equal(8m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                }
            }
        }

        [Fact]
        public void StockItemsAreFiltered()
        {
            using (var shop = new Shop())
            using (var stock = new StockService(shop.File))
            {
                // Cola reaches 10 through a purchase and the reset. Bread reaches -1 only through
                // a direct update, and the listing shows it too.
                shop.Insert(1, Day, null, shop.Item(shop.Cola, 10));
                stock.ResetStockQuantities();
                stock.UpdateStockQuantity(shop.Bread, shop.Warehouse, -1);

                // Builds sorted Name:Quantity pairs so the assertions do not depend on the order
                // of results.
                Func<StockFilter, string> names = f => string.Join(",", stock.GetStockItems(f).Select(x => x.Product.Name + ":" + x.Quantity.ToString("0.##")).OrderBy(x => x));
                Assert.Equal("Bread:-1,Cola:10", names(new StockFilter()));
                // Barcode 500 finds cola alone, with its taxes, barcodes and group loaded on the
                // product.
                var cola = stock.GetStockItems(new StockFilter { Barcode = "500" }).Single();
                Assert.Equal(new[] { "VAT" }, cola.Product.Taxes.Select(x => x.Name));
                Assert.Equal(new[] { "500" }, cola.Product.Barcodes.Select(x => x.Value));
                Assert.Equal("Drinks", cola.Product.Group.Name);
                Assert.Equal("Cola:10", names(new StockFilter { ProductGroups = new[] { shop.Drinks } }));
                Assert.Equal("Bread:-1", names(new StockFilter { NegativeQuantities = true }));
                // NonZeroQuantities keeps both items, while NegativeQuantities keeps only bread's
                // -1.
                Assert.Equal("Bread:-1,Cola:10", names(new StockFilter { NonZeroQuantities = true }));
                // Name matches part of the name regardless of case: OL finds Cola.
                Assert.Equal("Cola:10", names(new StockFilter { Name = "OL" }));
                Assert.Equal("Bread:-1", names(new StockFilter { Code = "8" }));
                // The wildcard searches name, code and barcode, and overrides the other text filters.
                Assert.Equal("Cola:10", names(new StockFilter { Wildcard = "50", Name = "Bread" }));

                // Bread goes from -1 to 0, so the zero filter returns it alone and leaves cola at
                // 10 out.
                stock.UpdateStockQuantity(shop.Bread, shop.Warehouse, 1);
                Assert.Equal("Bread:0", names(new StockFilter { ZeroQuantities = true }));
            }
        }

        [Fact]
        public void HistoryAndInventoryCountsFollowTheMovements()
        {
            using (var shop = new Shop())
            using (var stock = new StockService(shop.File))
            {
                var documents = Movements(shop);

                // A null warehouse is allowed. The window from day 1 to day 4 leaves out the day 0
                // purchase, which shows up only as the opening balance of 10.
                var history = stock.GetStockHistory(shop.Cola, null, Day.AddDays(1), Day.AddDays(4)).ToList();
                Assert.Equal(new[] { documents[1].Number, documents[2].Number, documents[3].Number }, history.Select(x => x.Document.Number));
                // Opening balance 10; the count shows its change from 7 to the counted 8.
                Assert.Equal(new[] { 10m, 7m, 8m }, history.Select(x => x.PreviousStockQuantity));
                // The count row's Quantity is its change, 8 - 7 = 1, not the counted 8.
                Assert.Equal(new[] { 3m, 1m, 2m }, history.Select(x => x.Quantity));
                Assert.Equal(new[] { 7m, 8m, 6m }, history.Select(x => x.QuantityInStock));
                // The count expected 5 while 7 were in stock, so it does not match.
                Assert.False(history[1].IsMatchingExpectedQuantity);

                // The last count by product and warehouse is the day 2 document, with its counted
                // 8.
                Assert.Equal(documents[2].Id, stock.GetLastInventoryCount(shop.Cola, shop.Warehouse).Document.Id);
                Assert.Equal(8m, stock.GetLastInventoryCount(shop.Cola, shop.Warehouse).Quantity);
                // Given a document, the count found lies after it. The day 1 sale finds the day 2
                // count and the day 3 sale finds none. Passing Day as the date brings the day 2
                // count back for the day 3 sale.
                Assert.Equal(documents[2].Id, stock.GetLastInventoryCount(documents[1]).Document.Id);
                Assert.Null(stock.GetLastInventoryCount(documents[3]));
                Assert.Equal(documents[2].Id, stock.GetLastInventoryCount(documents[3], Day).Document.Id);

                // Fixing the expected quantity to the balance before the count (7) recomputes the stock: 10 - 3 + 1 - 2.
                stock.FixExpectedQantity(history[1]);
                Assert.Equal(6m, stock.GetStockQuantity(shop.Cola.Id, 1L));
                // With the window starting at Day, the day 0 purchase is included, so the count is
                // the third row. It now matches, because its expected quantity is 7.
                Assert.True(stock.GetStockHistory(shop.Cola, shop.Warehouse, Day, Day.AddDays(4)).ElementAt(2).IsMatchingExpectedQuantity);

                // The history lists one warehouse's movements only.
                shop.Execute("INSERT INTO Warehouse (Id, Name) VALUES (2, 'Store')");
                // A purchase of 50 into warehouse 2 at day 1.5 falls inside the window. The
                // history still returns only the four cola rows of warehouse 1.
                var elsewhere = shop.Document(1, Day.AddDays(1.5), null, shop.Item(shop.Cola, 50));
                elsewhere.Warehouse = new Warehouse { Id = 2L };
                shop.Documents.InsertDocument(elsewhere);
                Assert.Equal(4, stock.GetStockHistory(shop.Cola, shop.Warehouse, Day, Day.AddDays(4)).Count());
            }
        }
    }
}

/*
 * Checks the stock service against purchases, sales and inventory counts inserted through the Shop
 * helper, and tests its stock item filters. The first test shows two ways of working out stock.
 * ResetStockQuantities adds each count's quantity minus its expected quantity, while the dated
 * GetStockQuantity and the history take a count as the quantity on hand. The two results differ
 * until FixExpectedQantity sets the count's expected quantity to the stock held before it.
 */
using System;
using System.Linq;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Stock.Networking.Services;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class StockTests
    {
        [Fact]
        public void Stock_FollowsPurchasesSalesAndCounts_WithHistoryAndExpectedQuantityFix()
        {
            var shop = new Shop();
            var stock = new StockService();
            var main = new Warehouse { Id = 1 };
            var tea = shop.Product("Tea", 2m);
            var day = new DateTime(2024, 5, 1);

            var purchase = shop.Insert("PUR", day, (tea, 10m));
            shop.Insert("SAL", day.AddDays(1), (tea, 3m));
            var count = shop.New("INV", day.AddDays(2), null, (tea, 8m));
            // The count finds 8 where 5 was expected, so it adds 3 to the summed stock.
            count.Items[0].ExpectedQuantity = 5m;
            shop.Documents.InsertDocument(count);
            shop.Insert("SAL", day.AddDays(3), (tea, 2m));

            // Stock counts (quantity - expected) of every movement: 10 - 3 + (8 - 5) - 2.
            stock.ResetStockQuantities();
            Assert.Equal(8m, stock.GetStockQuantity(tea.Id, 1));
            // A query dated exactly at the count still gives 10 − 3 = 7, leaving the count out; an
            // hour later the counted 8 stands.
            Assert.Equal(7m, stock.GetStockQuantity(tea.Id, 1, day.AddDays(2)));
            Assert.Equal(8m, stock.GetStockQuantity(tea.Id, 1, day.AddDays(2).AddHours(1)));
            // By day 9 the later sale leaves 8 − 2 = 6, not the 8 summed above.
            Assert.Equal(6m, stock.GetStockQuantity(tea.Id, 1, day.AddDays(9)));

            // History up to day 3 has three entries and leaves out the day-3 sale; the count's
            // movement is 8 − 7 = 1, and its expected 5 does not match the 7 held before it.
            var history = stock.GetStockHistory(tea, null, day, day.AddDays(3)).ToList();
            Assert.Equal(new[] { 10m, 7m, 8m }, history.Select(x => x.QuantityInStock));
            Assert.Equal(new[] { 10m, 3m, 1m }, history.Select(x => x.Quantity));
            Assert.False(history[2].IsMatchingExpectedQuantity);
            Assert.Equal(7m, history[2].PreviousStockQuantity);

            Assert.Equal(count.Id, stock.GetLastInventoryCount(tea, main).Document.Id);
            Assert.Equal(8m, stock.GetLastInventoryCount(tea, main).Quantity);
            Assert.Equal(count.Id, stock.GetLastInventoryCount(purchase).Document.Id);
            // With the cutoff at the count's own date, no count is found.
            Assert.Null(stock.GetLastInventoryCount(purchase, day.AddDays(2)));

            // Setting the count's expected quantity to 7 makes it add only 1, so the sum becomes
            // 10 − 3 + 1 − 2 = 6.
            stock.FixExpectedQantity(history[2]);
            Assert.Equal(6m, stock.GetStockQuantity(tea.Id, 1));
            Assert.True(stock.GetStockHistory(tea, main, day, day.AddDays(9)).ElementAt(2).IsMatchingExpectedQuantity);

            // The manual update adds 4 to the stored 6; a reset recomputes 6 from the documents
            // and drops the 4.
            stock.UpdateStockQuantity(tea, main, 4m);
            Assert.Equal(10m, stock.GetStockQuantity(tea.Id, 1));
            Assert.Equal(6m, stock.ResetStockQuantities(tea.Id, 1));
            Assert.Equal(6m, stock.GetStockQuantity(tea.Id, 1));

            // The history lists one warehouse's movements only.
            shop.Execute("INSERT INTO Warehouse (Id, Name) VALUES (2, N'Store')");
            // This purchase of 50 goes to warehouse 2, so the main warehouse's history keeps its
            // four entries.
            var elsewhere = shop.New("PUR", day.AddDays(1), null, (tea, 50m));
            elsewhere.Warehouse = new Warehouse { Id = 2 };
            shop.Documents.InsertDocument(elsewhere);
            Assert.Equal(4, stock.GetStockHistory(tea, main, day, day.AddDays(9)).Count());
        }

        [Fact]
        public void StockItems_AreFilteredByGroupQuantityNameCodeBarcodeAndWildcard()
        {
            var shop = new Shop();
            var stock = new StockService();
            var main = new Warehouse { Id = 1 };
            var drinks = new ProductGroup { Name = "Drinks" };
            shop.Products.Save(drinks);
            var tea = shop.Product("Tea", 2m, new Tax { Name = "VAT", Rate = 22m, IsEnabled = true });
            shop.Products.SetProductGroup(tea, drinks);
            var bag = shop.Product("Bag", 1m);
            var cup = shop.Product("Cup", 3m);
            cup.Barcodes.Add(new Barcode("4006"));
            shop.Products.Save(cup);
            // Cup gets no update, yet it is still listed with 0.
            stock.UpdateStockQuantity(tea, main, 5m);
            stock.UpdateStockQuantity(bag, main, -2m);

            Func<StockFilter, string> find = filter => string.Join(",", stock.GetStockItems(filter).Select(x => x.Product.Name + x.Quantity.ToString("0")).OrderBy(x => x));
            Assert.Equal("Bag-2,Cup0,Tea5", find(new StockFilter()));
            Assert.Equal("Tea5", find(new StockFilter { ProductGroups = new[] { drinks } }));
            Assert.Equal("Bag-2", find(new StockFilter { NegativeQuantities = true }));
            Assert.Equal("Bag-2,Tea5", find(new StockFilter { NonZeroQuantities = true }));
            Assert.Equal("Cup0", find(new StockFilter { ZeroQuantities = true }));
            Assert.Equal("Tea5", find(new StockFilter { Name = "e" }));
            Assert.Equal("Bag-2", find(new StockFilter { Code = "BAG" }));
            Assert.Equal("Cup0", find(new StockFilter { Barcode = "4006" }));
            // The wildcard "a" matches Bag and Tea while Cup is left out, so Name is not applied
            // alongside Wildcard.
            Assert.Equal("Bag-2,Tea5", find(new StockFilter { Wildcard = "a", Name = "Cup" }));

            // Each item comes with its product's group and taxes filled in.
            var item = stock.GetStockItems(new StockFilter { Code = "tea" }).Single();
            Assert.Equal("Drinks", item.Product.Group.Name);
            Assert.Equal(22m, Assert.Single(item.Product.Taxes).Rate);
        }
    }
}

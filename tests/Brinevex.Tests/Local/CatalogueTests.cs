/*
 * Drives ProductService against a new database file per test, which each test disposes at its end.
 * Products, groups and taxes are saved, then read back through other queries to check the rules
 * the service keeps: PLU numbering, tree order by rank and name, which products the fiscal printer
 * still needs, tax replacement, import matching, and refusal to delete rows still in use. Saving
 * writes the new ids back onto the passed objects, and the later assertions rely on those ids.
 */
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class CatalogueTests
    {
        [Fact]
        public void ProductsAreSavedReadBackUpdatedAndDeleted()
        {
            using (var service = new ProductService(TestEnvironment.NewDatabaseFile()))
            {
                var vat = new Tax { Name = "VAT", Rate = 20, Code = "A", IsEnabled = true };
                service.SaveTax(vat);
                var cola = new Product { Name = "Cola", Code = "7", Price = 2.5m, Cost = 1.2m, IsEnabled = true };
                cola.Taxes.Add(vat);
                cola.Barcodes.Add(new Barcode("111"));
                cola.Comments.Add("Serve cold");
                service.Save(cola);
                var bag = new Product { Name = "Bag", Code = "A1" };
                service.Save(bag);

                var read = service.GetProduct(cola.Id);
                // PLUs are numbered in save order: Cola gets 1 and Bag gets 2.
                Assert.Equal(1, read.PLU);
                // A new product's last purchase price starts at its cost, 1.2.
                Assert.Equal(1.2m, read.LastPurchasePrice);
                // Color was never set, so the saved default comes back.
                Assert.Equal("Transparent", read.Color);
                Assert.Equal(vat.Id, read.Taxes.Single().Id);
                Assert.Equal("111", read.Barcodes.Single().Value);
                Assert.Equal("Serve cold", read.Comments.Single());
                Assert.Equal(2, service.GetProductByCode("A1").PLU);
                Assert.Equal(cola.Id, service.GetProductIdByBarcode("111"));
                Assert.Equal(cola.Id, service.GetProductIdByCode("7"));
                // An unknown id gives null, not an exception.
                Assert.Null(service.GetProduct(99L));
                // The codes in use are "7" and "A1", and the next code comes out as "8".
                Assert.Equal("8", service.GetNextCode());

                // Update: barcodes are synchronised, taxes and comments replaced; PLU and last purchase price stay.
                read.Name = "Cola Zero";
                read.Cost = 3;
                read.Barcodes = new List<Barcode> { new Barcode("222") };
                read.Taxes.Clear();
                read.Comments.Clear();
                service.Save(read);
                // These three calls each change only their own columns, so the Cost of 3 from the
                // Save above is overwritten with 1 here, and the name set earlier survives.
                service.UpdatePricesAndMarkup(new Product { Id = cola.Id, Cost = 1, Price = 4, Markup = 300 });
                service.UpdateLastPurchasePrice(cola.Id, 0.9m);
                service.UpdateVisualAppearance(new Product { Id = cola.Id, Color = "Blue", Image = new byte[] { 1, 2 } });

                read = service.GetProduct(cola.Id);
                Assert.Equal("Cola Zero", read.Name);
                Assert.Equal(1, read.PLU);
                Assert.Equal("222", read.Barcodes.Single().Value);
                Assert.Empty(read.Taxes);
                Assert.Empty(read.Comments);
                Assert.Equal(new[] { 1m, 4m, 300m, 0.9m }, new[] { read.Cost, read.Price, read.Markup, read.LastPurchasePrice });
                Assert.Equal("Blue", read.Color);
                Assert.Equal(new byte[] { 1, 2 }, read.Image);

                service.Delete(bag);
                service.Delete(read);
                Assert.Null(service.GetProduct(cola.Id));
                Assert.False(service.HasProducts());
                // Both rows are gone but the last id is still 2, so it reports the highest id
                // issued, not the highest one present.
                Assert.Equal(2, service.GetLastProductId());
            }
        }

        [Fact]
        public void GroupTreeRanksAndPaths()
        {
            using (var service = new ProductService(TestEnvironment.NewDatabaseFile()))
            {
                var drinks = new ProductGroup { Name = "Drinks" };
                service.Save(drinks);
                var juices = new ProductGroup { Name = "Juices", Group = drinks };
                service.Save(juices);
                var food = new ProductGroup { Name = "Food", Color = "Green" };
                service.Save(food);
                var water = new Product { Name = "Water", Code = "2", IsEnabled = true, Group = drinks };
                var cola = new Product { Name = "Cola", Code = "3", IsEnabled = true, Group = drinks };
                var apple = new Product { Name = "Apple juice", Code = "1", Group = juices };
                var bag = new Product { Name = "Bag", IsEnabled = true };
                foreach (var product in new[] { water, cola, apple, bag })
                {
                    service.Save(product);
                }

                var root = service.GetRootGroup();
                // The root is made up with id 0 and is not a stored group.
                Assert.Equal(0L, root.Id);
                Assert.Equal("Products", root.Name);
                // Groups come before products at each level, and by default each kind is sorted by
                // name.
                Assert.Equal(new[] { "Drinks", "Food", "Bag" }, root.Items.Select(x => x.Name));
                Assert.Equal(new[] { "Juices", "Cola", "Water" }, ((ProductGroup)root.Items[0]).Items.Select(x => x.Name));
                // Sorting by code puts Water (code 2) before Cola (code 3); the subgroup still
                // comes first.
                Assert.Equal(new[] { "Juices", "Water", "Cola" }, ((ProductGroup)service.GetRootGroup(ProductSort.Code).Items[0]).Items.Select(x => x.Name));
                var enabledJuices = (ProductGroup)((ProductGroup)service.GetRootGroupWithEnabledProducts().Items[0]).Items[0];
                Assert.Equal("Juices", enabledJuices.Name);
                // Apple juice is not enabled, so the enabled-only tree keeps its group but leaves
                // it empty.
                Assert.Empty(enabledJuices.Items);

                Assert.Equal("Apple juice", service.GetProducts(drinks).Last().Name);
                // The count takes in Apple juice from the Juices subgroup, so a group's products
                // include those of its subgroups.
                Assert.Equal(3, service.GetProducts(drinks).Count());
                // A group with no id acts as the root, so all four products come back.
                Assert.Equal(4, service.GetProducts(new ProductGroup()).Count());
                // Only the top-level groups are listed; Juices is not.
                Assert.Equal(new[] { "Drinks", "Food" }, service.GetProductGroups().Select(x => x.Name));
                // Paths join the names from the top down with " / ".
                Assert.Equal(new[] { "Drinks", "Drinks / Juices", "Food" }, service.GetProductGroupsPaths().Select(x => x.Path));
                Assert.Equal(drinks.Id, service.GetProductGroup(juices.Id).Group.Id);
                Assert.Equal("Green", service.GetProductGroup(food.Id).Color);

                service.SetProductRank(cola.Id, 5);
                service.SetProductGroupRank(drinks.Id, 2);
                Assert.Equal(5, service.GetMaxProductRank());
                Assert.Equal(2, service.GetMaxProductGroupRank());
                root = service.GetRootGroup();
                // Ranks sort ascending ahead of the name, so Drinks at rank 2 now follows Food at
                // rank 0.
                Assert.Equal(new[] { "Food", "Drinks", "Bag" }, root.Items.Select(x => x.Name));
                // Within Drinks, Cola at rank 5 drops behind Water, while the subgroup still
                // leads.
                Assert.Equal(new[] { "Juices", "Water", "Cola" }, ((ProductGroup)root.Items[1]).Items.Select(x => x.Name));
                service.ResetRank();
                Assert.Equal(0, service.GetMaxProductRank());
                Assert.Equal(0, service.GetMaxProductGroupRank());

                // A group in use cannot be deleted; once emptied, it goes with its subgroups.
                Assert.Throws<DataViolationException>(() => service.Delete(drinks));
                service.SetProductGroup(water, food);
                service.SetProductGroup(cola, food);
                service.Delete(apple);
                service.Delete(drinks);
                // Deleting Drinks took its Juices subgroup with it.
                Assert.Null(service.GetProductGroup(juices.Id));
                Assert.Equal(new[] { "Food" }, service.GetProductGroups().Select(x => x.Name));
                // Three groups were created, and the last id stays 3 after two of them are
                // deleted.
                Assert.Equal(3, service.GetLastProductGroupId());
            }
        }

        [Fact]
        public void FiscalPrinterProducts()
        {
            using (var service = new ProductService(TestEnvironment.NewDatabaseFile()))
            {
                var vat = new Tax { Name = "VAT", Rate = 20, Code = "A", IsEnabled = true };
                service.SaveTax(vat);
                var cola = new Product { Name = "Cola", Price = 2, IsEnabled = true };
                cola.Taxes.Add(vat);
                service.Save(cola);
                service.Save(new Product { Name = "Untaxed", Price = 2, IsEnabled = true });
                var free = new Product { Name = "Free", Price = 0, IsEnabled = true };
                free.Taxes.Add(vat);
                service.Save(free);

                // Only Cola is pending: Untaxed has no tax and Free has a price of 0, so neither
                // is sent to the printer.
                var pending = service.GetFiscalPrinterProducts().Single();
                // The printer gets the PLU, the name, the tax code and the price.
                Assert.Equal(new object[] { 1, "Cola", "A", 2m }, new object[] { pending.PLU, pending.Name, pending.Taxes.Single().Code, pending.Price });

                service.OnFiscalItemProgrammed(cola);
                Assert.Empty(service.GetFiscalPrinterProducts());

                cola.Name = "Cola Zero";
                service.Save(cola);
                // Saving a changed product makes it pending again.
                Assert.Equal("Cola Zero", service.GetFiscalPrinterProducts().Single().Name);

                service.OnFiscalItemProgrammed(cola);
                service.OnFiscalItemDeleted(cola);
                // Deleting the item from the printer makes it pending again.
                Assert.Single(service.GetFiscalPrinterProducts());
                service.OnFiscalItemProgrammed(cola);
                service.OnFiscalItemsDeleted();
                // Deleting all items does the same for every product.
                Assert.Single(service.GetFiscalPrinterProducts());
            }
        }

        [Fact]
        public void TaxesAreSavedReplacedAndDeleted()
        {
            using (var service = new ProductService(TestEnvironment.NewDatabaseFile()))
            {
                var high = new Tax { Name = "High", Rate = 22, Code = "A", IsEnabled = true };
                var low = new Tax { Name = "Low", Rate = 9.5m, Code = "B", IsEnabled = true };
                service.SaveTax(high);
                service.SaveTax(low);
                low.Name = "Reduced";
                low.IsFixed = true;
                // A tax that already has an id is updated, not inserted again, so there are still
                // two taxes below.
                service.SaveTax(low);

                var read = service.GetTax(low.Id);
                Assert.Equal(new object[] { "Reduced", 9.5m, "B", true, false, true }, new object[] { read.Name, read.Rate, read.Code, read.IsFixed, read.IsTaxOnTotal, read.IsEnabled });
                Assert.Equal(2, service.GetTaxes().Count());

                var cola = new Product { Name = "Cola" };
                cola.Taxes.Add(high);
                service.Save(cola);
                var water = new Product { Name = "Water" };
                water.Taxes.Add(high);
                water.Taxes.Add(low);
                service.Save(water);

                // Water already has the low tax.
                var error = Assert.Throws<DataViolationException>(() => service.ReplaceTax(high, low));
                Assert.Equal("Cannot set duplicate taxes on product.", error.Message);

                water.Taxes.Remove(high);
                service.Save(water);
                // No product now holds both taxes, so the replacement succeeds.
                service.ReplaceTax(high, low);
                Assert.Equal(low.Id, service.GetProduct(cola.Id).Taxes.Single().Id);

                service.DeleteTax(high);
                // The replacement left High unused, so it can be deleted and is then gone.
                Assert.Null(service.GetTax(high.Id));
            }
        }

        [Fact]
        public void ProductsAreImportedFromListAndFromTree()
        {
            using (var service = new ProductService(TestEnvironment.NewDatabaseFile()))
            {
                var drinks = new ProductGroup { Name = "Drinks", Rank = 4 };
                service.Save(drinks);
                var vat = new Tax { Name = "VAT", Rate = 20, IsEnabled = true };
                service.SaveTax(vat);
                var cola = new Product { Name = "Cola", Code = "7", Price = 2, Group = drinks };
                cola.Barcodes.Add(new Barcode("111"));
                service.Save(cola);

                var reduced = new Tax { Name = "Reduced", Rate = 9.5m, IsEnabled = true };
                var colaRow = new Product { Name = "Cola Classic", Code = "7", Price = 3 };
                colaRow.Taxes.Add(reduced);
                colaRow.Barcodes.Add(new Barcode("333"));
                var chips = new Product { Name = "Chips", Code = "9", Group = new ProductGroup { Name = "Snacks" } };

                var result = service.Import(new[] { colaRow, chips });
                // Cola's row matched the saved Cola by code "7" and was updated; Chips was new.
                Assert.Equal(1, result.NumberOfCreatedProducts);
                Assert.Equal(1, result.NumberOfUpdatedProducts);
                var readCola = service.GetProduct(cola.Id);
                // The update replaced name, price, taxes and barcodes but kept the group, since
                // the row had none; the new Reduced tax was saved and given an id.
                Assert.Equal(new object[] { "Cola Classic", 3m, drinks.Id, reduced.Id, "333" },
                    new object[] { readCola.Name, readCola.Price, readCola.Group.Id, readCola.Taxes.Single().Id, readCola.Barcodes.Single().Value });
                var snacks = service.GetProductGroup(service.GetProduct(chips.Id).Group.Id);
                // The new Snacks group ranks one past the highest rank in use, Drinks' 4.
                Assert.Equal(new object[] { "Snacks", 5 }, new object[] { snacks.Name, snacks.Rank });

                // Tree import: matched by code, then by name; taxes merged by rate.
                var tea = new Product { Name = "Tea" };
                tea.Taxes.Add(new Tax { Name = "Twenty", Rate = 20 });
                var hot = new ProductGroup { Name = "Hot drinks" };
                hot.Items.Add(new Product { Name = "Chips" });
                hot.Items.Add(tea);
                var root = new ProductGroup();
                root.Items.Add(hot);

                result = service.Import(root);
                Assert.Equal(1, result.NumberOfCreatedProducts);
                Assert.Equal(1, result.NumberOfUpdatedProducts);
                // Tea's tax has the same rate as VAT, so VAT is reused and no third tax is made.
                Assert.Equal(2, service.GetTaxes().Count());
                // Chips had no code, so it was matched by name and moved into the imported group.
                Assert.Equal(new[] { "Chips", "Tea" }, service.GetProducts(hot).Select(x => x.Name).OrderBy(x => x));
                // Tea is the third product created, so it gets PLU 3.
                Assert.Equal(new object[] { vat.Id, 3 }, new object[] { service.GetProduct(tea.Id).Taxes.Single().Id, service.GetProduct(tea.Id).PLU });
                Assert.Equal(3, service.GetProducts().Count());
            }
        }

        [Fact]
        public void ProductUsedByDocumentCannotBeDeleted()
        {
            using (var shop = new Shop())
            using (var service = new ProductService(shop.File))
            {
                // The fixture's file already holds the Cola product, and this inserts a document
                // with one Cola item.
                shop.Insert(2, DateTime.Now, shop.Cash, shop.Item(shop.Cola, 1));

                Assert.Throws<DataViolationException>(() => service.Delete(shop.Cola));
                // The refusal left the product in place.
                Assert.NotNull(service.GetProduct(shop.Cola.Id));
            }
        }
    }
}

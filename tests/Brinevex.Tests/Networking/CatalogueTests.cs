/*
 * Exercises the product catalogue service against SQL Server: products with their taxes, barcodes
 * and comments, the group tree, code suggestion and ranks, taxes and fiscal printer items, and
 * import. Each fact calls SqlServerDatabase.Connect before it creates a ProductService. Expected
 * ids such as 1 for the first product only hold if the catalogue is empty at that point. Steps
 * inside a fact build on earlier saves, so reordering them changes what later assertions see.
 */
using System.Collections.Generic;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class CatalogueTests
    {
        /// <summary>
        /// Builds an enabled tax whose Code is the first letter of the name, so "VAT" gets "V".
        /// </summary>
        private static Tax NewTax(string name, decimal rate)
        {
            return new Tax { Name = name, Code = name.Substring(0, 1), Rate = rate, IsEnabled = true };
        }

        /// <summary>
        /// Follows one product through save, read, partial updates and delete, and checks which
        /// fields each call writes.
        /// </summary>
        [Fact]
        public void Products_AreSavedWithTaxesBarcodesAndComments_UpdatedAndDeleted()
        {
            SqlServerDatabase.Connect();
            var service = new ProductService();
            var vat = NewTax("VAT", 20m);
            service.SaveTax(vat);
            var drinks = new ProductGroup { Name = "Drinks" };
            service.Save(drinks);

            // The markup matches price over cost: (2.5 - 1.2) / 1.2 × 100 ≈ 108.33.
            var tea = new Product { Name = "Tea", Code = "7", Price = 2.5m, Cost = 1.2m, Markup = 108.33m, IsEnabled = true, Group = drinks, Taxes = new TaxList { vat } };
            tea.Barcodes.Add(new Barcode("111"));
            tea.Comments.Add("Hot");
            service.Save(tea);

            // The read-back shows defaults filled on the first save: PLU 1 for the first product,
            // LastPurchasePrice copied from Cost (1.2) and Color "Transparent".
            var stored = service.GetProduct(tea.Id);
            Assert.Equal(1, stored.PLU);
            Assert.Equal(1.2m, stored.LastPurchasePrice);
            Assert.Equal("Transparent", stored.Color);
            Assert.Equal(drinks.Id, stored.Group.Id);
            Assert.Equal(20m, Assert.Single(stored.Taxes).Rate);
            Assert.Equal("111", Assert.Single(stored.Barcodes).Value);
            Assert.Equal("Hot", Assert.Single(stored.Comments));
            Assert.Equal(tea.Id, service.GetProductIdByBarcode("111"));
            Assert.Equal(tea.Id, service.GetProductByCode("7").Id);
            Assert.Equal(1, service.GetLastProductId());

            // Saving again with Cost 1.5 still reads LastPurchasePrice 1.2, so Save does not
            // refresh that field. The "222" barcode given twice is stored once, and "111" no
            // longer resolves to any product.
            stored.Name = "Green tea";
            stored.Cost = 1.5m;
            stored.Barcodes = new List<Barcode> { new Barcode("222"), new Barcode("222") };
            stored.Comments.Clear();
            service.Save(stored);
            stored = service.GetProduct(tea.Id);
            Assert.Equal("Green tea", stored.Name);
            Assert.Equal(1.2m, stored.LastPurchasePrice);
            Assert.Equal("222", Assert.Single(stored.Barcodes).Value);
            Assert.Empty(stored.Comments);
            Assert.Null(service.GetProductIdByBarcode("111"));

            // Each partial update writes only its own fields. The name stays "Green tea" while
            // cost, price, markup, last purchase price, colour and image change, and the
            // ProductGroup overload sets the group's colour.
            service.UpdatePricesAndMarkup(new Product { Id = tea.Id, Cost = 1m, Price = 4m, Markup = 300m });
            service.UpdateLastPurchasePrice(tea.Id, 0.9m);
            service.UpdateVisualAppearance(new Product { Id = tea.Id, Color = "Blue", Image = new byte[] { 1, 2 } });
            service.UpdateVisualAppearance(new ProductGroup { Id = drinks.Id, Color = "Red" });
            stored = service.GetProduct(tea.Id);
            Assert.Equal(new[] { 1m, 4m, 300m, 0.9m }, new[] { stored.Cost, stored.Price, stored.Markup, stored.LastPurchasePrice });
            Assert.Equal("Blue", stored.Color);
            Assert.Equal(new byte[] { 1, 2 }, stored.Image);
            Assert.Equal("Green tea", stored.Name);
            Assert.Equal("Red", service.GetProductGroup(drinks.Id).Color);

            // The root group has Id 0 and holds the saved group as a ProductGroup item, and that
            // group holds the product.
            var root = service.GetRootGroup();
            Assert.Equal(0, root.Id);
            var group = Assert.IsType<ProductGroup>(Assert.Single(root.Items));
            Assert.Equal("Green tea", Assert.Single(group.Items).Name);
            Assert.Equal(new object[] { tea.Id }, service.GetProducts(drinks).Select(x => x.Id));

            // Deleting a group that still holds a product throws DataViolationException. Once the
            // product is deleted, HasProducts is false.
            Assert.Throws<DataViolationException>(() => service.Delete(drinks));
            service.Delete(stored);
            Assert.Null(service.GetProduct(tea.Id));
            Assert.False(service.HasProducts());
        }

        /// <summary>
        /// Checks code suggestion, the group tree with and without disabled products, group paths,
        /// ranks, and moving a product to another group.
        /// </summary>
        [Fact]
        public void Groups_Codes_Ranks_AndPaths()
        {
            SqlServerDatabase.Connect();
            var service = new ProductService();
            // With no products the next code is "1". After "12" and "A1" are saved it is "13", so
            // it follows the largest numeric code and "A1" does not change it.
            Assert.Equal("1", service.GetNextCode());

            var food = new ProductGroup { Name = "Food" };
            service.Save(food);
            var fruit = new ProductGroup { Name = "Fruit", Group = food };
            service.Save(fruit);
            var apple = new Product { Name = "Apple", Code = "12", Group = fruit };
            service.Save(apple);
            // Pear is saved without a group, so it sits directly under the root beside Food.
            service.Save(new Product { Name = "Pear", Code = "A1" });

            Assert.Equal("13", service.GetNextCode());
            Assert.Equal(apple.Id, service.GetProductIdByCode("12"));
            var all = service.GetRootGroup();
            Assert.Equal(new[] { "Food", "Pear" }, all.Items.Select(x => x.Name));
            Assert.Equal("Apple", ((ProductGroup)((ProductGroup)all.Items[0]).Items[0]).Items.Single().Name);
            // Apple and Pear are saved without IsEnabled. The enabled-only tree therefore keeps
            // the Food and Fruit groups but drops both products, which leaves Fruit empty.
            var enabled = service.GetRootGroupWithEnabledProducts();
            Assert.Equal("Food", Assert.Single(enabled.Items).Name);
            Assert.Empty(((ProductGroup)((ProductGroup)enabled.Items[0]).Items[0]).Items);
            // Paths join parent and child names with " / ". GetProductGroups returns only the
            // top-level Food. GetProducts(food) also returns Apple, which is stored in the Fruit
            // subgroup.
            Assert.Equal(new[] { "Food", "Food / Fruit" }, service.GetProductGroupsPaths().Select(x => x.Path));
            Assert.Equal("Food", Assert.Single(service.GetProductGroups()).Name);
            Assert.Equal("Fruit", service.GetProductGroup(fruit.Id).Name);
            Assert.Equal(new object[] { apple.Id }, service.GetProducts(food).Select(x => x.Id));
            // Two groups have been saved, so the last group id is 2.
            Assert.Equal(2, service.GetLastProductGroupId());

            // The maximum ranks read back the values just set, and ResetRank brings both maxima
            // back to 0.
            service.SetProductRank(apple.Id, 5);
            service.SetProductGroupRank(fruit.Id, 3);
            Assert.Equal(5, service.GetMaxProductRank());
            Assert.Equal(3, service.GetMaxProductGroupRank());
            service.ResetRank();
            Assert.Equal(0, service.GetMaxProductRank());
            Assert.Equal(0, service.GetMaxProductGroupRank());

            // After codes 7, 20 and a 13-digit code, the expected next code is "21", so the long
            // code is not taken as the largest.
            foreach (var code in new[] { "7", "20", "3830000000001" })
            {
                service.Save(new Product { Name = "Code " + code, Code = code });
            }
            Assert.Equal("21", service.GetNextCode());

            // SetProductGroup needs only the target group's Id, and the moved product then reads
            // back under Food.
            service.SetProductGroup(apple, new ProductGroup { Id = food.Id });
            Assert.Equal(food.Id, service.GetProduct(apple.Id).Group.Id);
            // Deleting Food once it holds no products also removes its subgroup Fruit.
            service.Delete(apple);
            service.Delete(food);
            Assert.Null(service.GetProductGroup(food.Id));
            Assert.Null(service.GetProductGroup(fruit.Id));
        }

        [Fact]
        public void Taxes_AreSavedReplacedAndDeleted_AndFiscalItemsFollowTheProducts()
        {
            SqlServerDatabase.Connect();
            var service = new ProductService();
            var a = NewTax("A", 20m);
            var b = NewTax("B", 10m);
            // Saving a already holding an Id updates its rate to 21 instead of adding a row, so
            // two taxes remain.
            service.SaveTax(a);
            service.SaveTax(b);
            a.Rate = 21m;
            service.SaveTax(a);
            Assert.Equal(21m, service.GetTax(a.Id).Rate);
            Assert.Equal(2, service.GetTaxes().Count());

            // A new enabled product appears in GetFiscalPrinterProducts with its price until
            // OnFiscalItemProgrammed is called for it.
            var tea = new Product { Name = "Tea", Price = 2m, IsEnabled = true, Taxes = new TaxList { a } };
            service.Save(tea);
            var fiscal = Assert.Single(service.GetFiscalPrinterProducts());
            Assert.Equal(2m, fiscal.Price);
            service.OnFiscalItemProgrammed(tea);
            Assert.Empty(service.GetFiscalPrinterProducts());

            // ReplaceTax moves the product from a to b and puts it back on the fiscal list.
            // OnFiscalItemDeleted then leaves it there.
            service.ReplaceTax(a, b);
            Assert.Equal(b.Id, Assert.Single(service.GetProduct(tea.Id).Taxes).Id);
            Assert.Single(service.GetFiscalPrinterProducts());
            service.OnFiscalItemDeleted(tea);
            Assert.Single(service.GetFiscalPrinterProducts());

            // a is deleted after the replace has moved Tea off it.
            service.DeleteTax(a);
            Assert.Null(service.GetTax(a.Id));
        }

        [Fact]
        public void Delete_OfAProductUsedByADocument_IsRefused()
        {
            // Shop stores a sale that uses the product. The delete must throw, and the product
            // must stay readable.
            var shop = new Shop();
            var tea = shop.Product("Tea", 2m);
            shop.Insert("SAL", System.DateTime.Today, (tea, 1m));

            Assert.Throws<DataViolationException>(() => shop.Products.Delete(tea));
            Assert.NotNull(shop.Products.GetProduct(tea.Id));
        }

        [Fact]
        public void Import_UpdatesMatchesByCodeOrName_AndInsertsTheRest()
        {
            SqlServerDatabase.Connect();
            var service = new ProductService();
            var tea = new Product { Name = "Tea", Code = "T1", Price = 2m };
            tea.Barcodes.Add(new Barcode("111"));
            service.Save(tea);
            service.Save(new Product { Name = "Coffee", Price = 3m });

            var drinks = new ProductGroup { Name = "Drinks" };
            // The first row matches Tea by code T1, the second matches Coffee by name, and Juice
            // matches nothing, which gives 1 created and 2 updated.
            var result = service.Import(new[]
            {
                new Product { Name = "Black tea", Code = "T1", Price = 4m, Taxes = new TaxList { NewTax("VAT", 20m) } },
                new Product { Name = "Coffee", Price = 5m },
                new Product { Name = "Juice", Price = 6m, Group = drinks, Barcodes = new List<Barcode> { new Barcode("333") } }
            });

            Assert.Equal(1, result.NumberOfCreatedProducts);
            Assert.Equal(2, result.NumberOfUpdatedProducts);
            // The update overwrites the stored row. Tea loses barcode 111 because the imported row
            // had none, and the unsaved VAT tax is stored and attached.
            var updated = service.GetProduct(tea.Id);
            Assert.Equal("Black tea", updated.Name);
            Assert.Equal(4m, updated.Price);
            Assert.Empty(updated.Barcodes);
            Assert.Equal("VAT", Assert.Single(updated.Taxes).Name);
            Assert.Equal(5m, service.GetProducts().Single(x => x.Name == "Coffee").Price);
            // drinks.Id is read from the object that was passed in, so Import saves the new group
            // and writes its Id back onto it.
            Assert.Equal(drinks.Id, service.GetProduct(service.GetProductIdByBarcode("333")).Group.Id);

            // This overload walks a tree from a root with Id 0. Juice now matches the stored
            // product by name and Bread is created. The second unsaved "VAT" tax is matched to the
            // stored one, so only one tax exists, and both products end up in Food.
            var root = new ProductGroup { Id = 0 };
            var food = new ProductGroup { Name = "Food" };
            food.Add(new Product { Name = "Bread", Price = 1m, Taxes = new TaxList { NewTax("VAT", 20m) } });
            food.Add(new Product { Name = "Juice", Price = 7m });
            root.Add(food);
            result = service.Import(root);

            Assert.Equal(1, result.NumberOfCreatedProducts);
            Assert.Equal(1, result.NumberOfUpdatedProducts);
            Assert.Single(service.GetTaxes());
            Assert.Equal(new[] { "Bread", "Juice" }, service.GetProducts(food).Select(x => x.Name).OrderBy(x => x));
        }
    }
}

/*
 * Runs ProductValidator over five products in one call. It expects a result only for each refused
 * product, in the order given, each with IsValid false and a message that names the field or
 * quotes the value that failed.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core.Models;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Core
{
    public class ValidatorTests
    {
        private static Product Product(string name) => new Product { Name = name, MeasurementUnit = new MeasurementUnit { Name = "pcs" } };

        [Fact]
        public void ProductValidatorRefusesOnlyInvalidProductsAndSaysWhy()
        {
            var valid = Product("Tea");
            var unnamed = Product("");
            var longComment = Product("Cake");
            // A 301-character comment is enough to refuse the product.
            longComment.Comments.Add(new string('c', 301));
            var longBarcode = Product("Milk");
            // A 129-character barcode is enough to refuse the product.
            longBarcode.Barcodes.Add(new Barcode(new string('1', 129)));
            // A missing unit is filled in, not refused.
            var noUnit = new Product { Name = "Salt" };

            var results = new ProductValidator().Validate(new[] { valid, unnamed, longComment, longBarcode, noUnit }).ToList();

            // The valid product and the one without a unit are absent, so an accepted product
            // yields no result at all.
            Assert.Equal(new object[] { unnamed, longComment, longBarcode }, results.Select(x => x.Data));
            Assert.All(results, x => Assert.False(x.IsValid));
            Assert.Contains("Name", results[0].Message);
            Assert.Contains(longComment.Comments[0], results[1].Message);
            Assert.Contains(longBarcode.Barcodes[0].Value, results[2].Message);
        }
    }
}

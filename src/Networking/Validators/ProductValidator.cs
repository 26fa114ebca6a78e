/*
 * Validates products with the attribute rules plus two length limits, and may change the product
 * while doing so.
 */
using Brinevex.Common.Text;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Validation;
using System.Linq;

namespace Brinevex.Networking.Validators
{
    public class ProductValidator : AttributeValidator<Product>
    {
        public override ValidationResult Validate(Product product)
        {
            // A missing measurement unit is replaced with an empty one before base validation, and
            // that change stays on the product.
            if (product.MeasurementUnit == null)
            {
                product.MeasurementUnit = new MeasurementUnit();
            }

            var result = base.Validate(product);

            // The extra checks run only when the attribute rules pass, and they stop at the first
            // failure. Comments over 300 characters are checked before barcode values over 128.
            if (result.IsValid)
            {
                if (product.HasComments)
                {
                    var comment = product.Comments.FirstOrDefault(x => x.Length > 300);

                    if (comment != null)
                    {
                        result.Error = TranslationService.GetTranslation("Validations.MaxLength.Error");
                        // The message format receives the offending comment and the limit of 300.
                        result.Message = string.Format(TranslationService.GetTranslation("Networking.Validation.Product.Comments.MaxLength.Error"), comment, 300);
                        result.IsValid = false;

                        return result;
                    }
                }

                if (product.Barcodes?.Any() == true)
                {
                    var barcode = product.Barcodes.FirstOrDefault(x => x.Value?.Length > 128);

                    if (barcode != null)
                    {
                        result.Error = TranslationService.GetTranslation("Validations.MaxLength.Error");
                        result.Message = string.Format(TranslationService.GetTranslation("Networking.Validation.Product.Barcodes.MaxLength.Error"), barcode.Value, 128);
                        result.IsValid = false;

                        return result;
                    }
                }
            }

            return result;
        }
    }
}

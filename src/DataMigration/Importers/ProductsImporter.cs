/*
 * Moves product groups and then products from the source to the target, filling
 * context.ProductGroups and context.Products with source-to-target id pairs. Groups and products
 * are validated together, and all messages go into one ValidationException before any save. Groups
 * must be saved first because each product's group id is translated through the group map. Tax ids
 * are translated through context.Taxes, so the tax import has to have run already.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.Products)]
    internal class ProductsImporter : IDataImporter
    {
        private static ProductValidator productValidator = new ProductValidator();
        private static ProductGroupValidator productGroupValidator = new ProductGroupValidator();

        public string DisplayMessage => "Importing products...";

        public void Import(in ImportContext context)
        {
            List<Product> products;
            List<ProductGroup> groups;
            StringBuilder errors;

            groups = context.Source.ProductService.GetProductGroups().ToList();
            products = context.Source.ProductService.GetProducts().ToList();

            errors = new StringBuilder();

            foreach (var result in productGroupValidator.Validate(groups))
            {
                errors.AppendLine($"Product group \"{(result.Data as ProductGroup).Name}\": {result.Message}");
            }

            foreach (var result in productValidator.Validate(products))
            {
                errors.AppendLine($"Product \"{(result.Data as Product).Name}\": {result.Message}");
            }

            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            foreach (var group in groups)
            {
                // A parent group id whose text is "0" is cleared, so that group is saved with no
                // parent id.
                if (group.Group?.Id?.ToString().Equals("0") == true)
                {
                    group.Group.Id = null;
                }

                SaveProductGroup(group, context);
            }

            foreach (var product in products)
            {
                var id = product.Id;
                product.Id = null;

                // Barcode ids are cleared along with the product id, so none of them carries a
                // source id into the target.
                product.Barcodes.ForEach(x => x.Id = null);

                if (product.Group?.Id != null)
                {
                    product.Group.Id = context.ProductGroups[product.Group.Id];
                }

                foreach (var tax in product.Taxes)
                {
                    tax.Id = context.Taxes[tax.Id];
                }

                context.Target.ProductService.Save(product);

                context.Products.Add(id, product.Id);
            }

        }

        /// <summary>
        /// Saves the group as new and records its old-to-new id pair, then recurses depth-first
        /// into its Items. Each item must be a ProductGroup for the cast to succeed.
        /// </summary>
        private void SaveProductGroup(ProductGroup group, ImportContext context)
        {
            var id = group.Id;
            group.Id = null;

            context.Target.ProductService.Save(group);
            context.ProductGroups.Add(id, group.Id);

            foreach (var child in group.Items.Cast<ProductGroup>())
            {
                SaveProductGroup(child, context);
            }
        }
    }
}

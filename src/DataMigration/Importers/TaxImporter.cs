/*
 * Copies taxes into the target and fills context.Taxes, the map the product import uses to
 * translate tax ids. The whole list is validated first, and any failure aborts with one
 * ValidationException. A source tax that matches an existing target tax is mapped to that tax
 * instead of being saved again.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.AfterCleanup)]
    internal class TaxImporter : IDataImporter
    {
        private static TaxValidator validator = new TaxValidator();

        public string DisplayMessage => "Importing taxes...";

        public void Import(in ImportContext context)
        {
            List<Tax> taxes = context.Source.ProductService.GetTaxes().ToList();

            StringBuilder errors = new StringBuilder();

            foreach (var result in validator.Validate(taxes))
            {
                errors.AppendLine($"Tax \"{(result.Data as Tax).Name}\": {result.Message}");
            }
            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            var targetTaxes = context.Target.ProductService.GetTaxes().ToList();

            foreach (var tax in taxes)
            {
                var id = tax.Id;

                // Reuses a target tax when AreEqual holds. For example, source "VAT" at rate 20
                // matches target "vat" at rate 20 when both have the same fixed and on-total
                // flags.
                var existing = targetTaxes.FirstOrDefault(x => AreEqual(x, tax));

                if (existing == null)
                {
                    tax.Id = null;
                    context.Target.ProductService.SaveTax(tax);

                    context.Taxes.Add(id, tax.Id);
                }
                else
                {
                    context.Taxes.Add(id, existing.Id);
                }
            }
        }

        /// <summary>
        /// Equal only when the rate and both flags agree and the names match ignoring case.
        /// </summary>
        private bool AreEqual(Tax x, Tax y)
        {
            return x.Rate == y.Rate
                && x.IsFixed == y.IsFixed
                && x.IsTaxOnTotal == y.IsTaxOnTotal
                && x.Name.Equals(y.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}

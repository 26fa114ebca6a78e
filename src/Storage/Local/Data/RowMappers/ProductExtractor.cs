/*
 * Folds a joined product query into one Product per id, where one product may span several rows.
 * The first row seen for an id fills the scalar fields. Every row, including that first one, can
 * then add a tax, a barcode and a comment from its own columns, skipping duplicates. The instance
 * method is the interface entry point and passes no callback to the static one.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ProductExtractor : IDataExtractor<Product>
    {
        public IEnumerable<Product> Extract(IDataReader reader)
        {
            return Extract(reader, null);
        }

        /// <summary>
        /// The optional callback runs once per product, right after its first row creates it and
        /// before later rows add taxes, barcodes or comments to it.
        /// </summary>
        public static IEnumerable<Product> Extract(IDataReader reader, Action<Product> productCallback)
        {
            // Keyed by the raw id value from column 0, so all rows of one product must yield equal
            // ids, but they need not be adjacent.
            var results = new Dictionary<object, Product>();

            while (reader.Read())
            {
                var productId = reader.GetValue(0);

                if (!results.ContainsKey(productId))
                {
                    // A NULL group gives a null Group; otherwise only the group's id is set, not
                    // its name.
                    object groupId = reader.IsDBNull(1) ? null : reader.GetValue(1);

                    var product = new Product()
                    {
                        Id = productId,
                        Group = groupId == null ? null : new ProductGroup() { Id = groupId },
                        Name = reader.GetString(2),
                        Code = reader.GetNullableString(3),
                        PLU = reader.GetInt32(4),
                        Price = reader.GetDecimal(5),
                        IsTaxInclusivePrice = reader.GetBoolean(6),
                        MeasurementUnit = new MeasurementUnit() { Name = reader.GetNullableString(7) },
                        IsPriceChangeAllowed = reader.GetBoolean(8),
                        IsService = reader.GetBoolean(9),
                        IsUsingDefaultQuantity = reader.GetBoolean(10),
                        Package = Package.Default,
                        IsEnabled = reader.GetBoolean(17),
                        Description = reader.GetNullableString(18),
                        Cost = reader.GetDecimal(19),
                        Markup = reader.GetDecimal(20),
                        DateCreated = reader.GetDateTime(21),
                        DateUpdated = reader.GetDateTime(22),
                        Image = reader.IsDBNull(25) ? null : reader[25] as byte[],
                        Color = reader.GetNullableString(26),
                        AgeRestriction = reader.GetNullableInt32(28),
                        LastPurchasePrice = reader.GetDecimal(29),
                        Rank = reader.GetInt32(30),
                    };

                    results.Add(productId, product);

                    productCallback?.Invoke(product);
                }

                // Column 11 is the tax id, and a tax repeated across rows is added once, compared
                // by Equals on that id.
                if (!reader.IsDBNull(11))
                {
                    var taxId = reader.GetValue(11);
                    if (!results[productId].Taxes.Any(x => x.Id.Equals(taxId)))
                    {
                        results[productId].Taxes.Add(new Tax()
                        {
                            Id = taxId,
                            Rate = reader.GetDecimal(12),
                            Code = reader.GetNullableString(13),
                            Name = reader.GetString(14),
                            IsFixed = reader.GetBoolean(15),
                            IsTaxOnTotal = reader.GetBoolean(16),
                        });
                    }
                }

                if (!reader.IsDBNull(23))
                {
                    var barcode = reader.GetString(24);
                    // Barcodes are matched on their text ignoring case, so "abc" followed by "ABC"
                    // keeps only the first; column 23 is only checked for NULL and becomes the Id.
                    if (!results[productId].Barcodes.Any(x => x.Value.ToUpper() == barcode.ToUpper()))
                    {
                        results[productId].Barcodes.Add(new Barcode(barcode)
                        {
                            Id = reader.GetValue(23)
                        });
                    }
                }

                if (!reader.IsDBNull(27))
                {
                    var comment = reader.GetString(27);
                    // Blank or whitespace-only comments are dropped, and only exact repeats are
                    // skipped, so unlike barcodes the comments compare case-sensitively.
                    if (!string.IsNullOrWhiteSpace(comment) && !results[productId].Comments.Any(x => x == comment))
                    {
                        results[productId].Comments.Add(comment);
                    }
                }
            }

            // An empty reader gives an empty collection.
            return results.Values;
        }
    }
}

/*
 * Folds a joined result set, where one product can span several rows, into distinct products keyed
 * by the id in column 0. The first row for an id builds the product from its fixed columns and
 * fires the optional callback. Every row, including that first one, may then add a tax, a barcode
 * and a comment to the product, skipping duplicates. The reader is read to the end before anything
 * is returned, so the result is a fully built collection rather than a lazy stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data.RowMappers
{
    /// <summary>
    /// Extracts data reader into enumeration of <see cref="Product"/> instances.
    /// </summary>
    public class ProductExtractor : IDataExtractor<Product>
    {
        /// <inheritdoc/>
        public IEnumerable<Product> Extract(IDataReader reader)
        {
            // This is the interface entry point; it runs the same folding with no per-product
            // callback.
            return Extract(reader, null);
        }

        public static IEnumerable<Product> Extract(IDataReader reader, Action<Product> productCallback)
        {
            var products = new Dictionary<object, Product>();

            while (reader.Read())
            {
                var id = reader.GetValue(0);

                Product product;

                // Rows for an id that has already been seen skip this block, so product-level
                // columns are read only from that id's first row. Differing values on later rows
                // are ignored.
                if (!products.ContainsKey(id))
                {
                    object groupId = reader.IsDBNull(1) ? null : reader.GetValue(1);

                    product = new Product
                    {
                        Id = id,
                        Group = groupId == null ? null : new ProductGroup { Id = groupId },
                        Name = reader.GetString(2),
                        Code = reader.GetNullableString(3),
                        PLU = reader.GetInt32(4),
                        Price = reader.ToDecimal(5),
                        IsTaxInclusivePrice = reader.GetBoolean(6),
                        MeasurementUnit = new MeasurementUnit { Name = reader.GetNullableString(7) },
                        IsPriceChangeAllowed = reader.GetBoolean(8),
                        IsService = reader.GetBoolean(9),
                        IsUsingDefaultQuantity = reader.GetBoolean(10),
                        Package = Package.Default,
                        IsEnabled = reader.GetBoolean(17),
                        Description = reader.GetNullableString(18),
                        Cost = reader.ToDecimal(19).Trim(),
                        Markup = reader.GetDecimal(20).Trim(),
                        DateCreated = reader.GetDateTime(21),
                        DateUpdated = reader.GetDateTime(22),
                        Image = reader.IsDBNull(25) ? null : reader[25] as byte[],
                        Color = reader.GetNullableString(26),
                        AgeRestriction = reader.GetNullableInt32(28),
                        LastPurchasePrice = reader.ToDecimal(29),
                        Rank = reader.GetInt32(30)
                    };

                    products.Add(id, product);

                    // The callback is invoked once per distinct product, right after the product
                    // is built. At that point its taxes, barcodes and comments are not yet
                    // complete, so the callback sees a product whose collections may still grow.
                    productCallback?.Invoke(product);
                }

                // Column 11 holds the tax id, and a NULL means the row carries no tax. Example:
                // rows (P1, tax A), (P1, tax B) and (P1, tax A) leave P1 with taxes A and B.
                if (!reader.IsDBNull(11))
                {
                    var taxId = reader.GetValue(11);

                    if (!products[id].Taxes.Any(x => x.Id.Equals(taxId)))
                    {
                        products[id].Taxes.Add(new Tax
                        {
                            Id = taxId,
                            Rate = reader.GetDecimal(12),
                            Code = reader.GetNullableString(13),
                            Name = reader.GetString(14),
                            IsFixed = reader.GetBoolean(15),
                            IsTaxOnTotal = reader.GetBoolean(16)
                        });
                    }
                }

                if (!reader.IsDBNull(23))
                {
                    var barcode = reader.GetString(24);

                    // Barcodes are compared through ToUpper, so "abc1" and "ABC1" on two rows add
                    // only one barcode. Column 23 gives the barcode id and column 24 its text.
                    if (!products[id].Barcodes.Any(x => x.Value.ToUpper() == barcode.ToUpper()))
                    {
                        products[id].Barcodes.Add(new Barcode(barcode) { Id = reader.GetValue(23) });
                    }
                }

                if (!reader.IsDBNull(27))
                {
                    var comment = reader.GetString(27);

                    // Blank or whitespace-only comments are dropped, and the rest are
                    // de-duplicated by exact, case-sensitive match.
                    if (!String.IsNullOrWhiteSpace(comment) && !products[id].Comments.Any(x => x == comment))
                    {
                        products[id].Comments.Add(comment);
                    }
                }
            }

            return products.Values;
        }
    }
}

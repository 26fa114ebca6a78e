/*
 * Collapses the product rows of the stock listing queries into one StockItem per product id. The
 * left joins there repeat a product once for each tax, barcode and stock row combination. The
 * first row for an id builds the product, its group, first barcode, first tax and stock quantity.
 * Later rows with that id only add taxes and barcodes that are not already present.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Brinevex.Pos.Stock.Networking.Data.RowMappers
{
    public class StockItemExtractor : IDataExtractor<StockItem>
    {
        public IEnumerable<StockItem> Extract(IDataReader reader)
        {
            // Keyed by the raw product id value, so repeated rows for a product find the entry
            // built from its first row.
            Dictionary<object, StockItem> results = new Dictionary<object, StockItem>();

            while (reader.Read())
            {
                var id = reader.GetValue(0);

                //One item is returned for every tax, so multiply it together.
                if (results.ContainsKey(id))
                {
                    // Repeated rows can bring a new tax; AddTax ignores ids already on the
                    // product.
                    AddTax(reader, results[id].Product);

                    //Add barcode if it doesn't already exists
                    if (!reader.IsDBNull(14))
                    {
                        string barcode = reader.GetString(14);

                        // Barcodes are compared by Value, so the same barcode repeated by the tax
                        // join is added only once.
                        if (!string.IsNullOrEmpty(barcode) && !results[id].Product.Barcodes.Any(x => x.Value == barcode))
                        {
                            results[id].Product.Barcodes.Add(new Barcode(barcode));
                        }
                    }
                }
                else
                {
                    // First row for this id. MeasurementUnit is always created, even when its name
                    // is null, while Group is null when column 12 is null.
                    Product product = new Product
                    {
                        Id = id,
                        //A product can have more barcodes - an item is returned for every barcode.                  
                        Code = reader.GetNullableString(1),
                        Name = reader.GetString(2),
                        MeasurementUnit = new MeasurementUnit
                        {
                            Name = reader.GetNullableString(3)
                        },
                        IsTaxInclusivePrice = reader.GetBoolean(4),
                        Price = Convert.ToDecimal(reader.GetValue(5)),
                        Cost = Convert.ToDecimal(reader.GetValue(6)),
                        Group = !reader.IsDBNull(12) ? new ProductGroup
                        {
                            Id = reader.GetValue(12),
                            Name = reader.GetString(13)
                        } : null,

                        IsService = reader.GetBoolean(16)
                    };

                    //Barcode
                    if (!reader.IsDBNull(14))
                    {
                        // The first barcode is taken without the empty-string check used for later
                        // rows.
                        product.Barcodes.Add(new Barcode(reader.GetString(14)));
                    }

                    AddTax(reader, product);

                    StockItem item = new StockItem
                    {
                        Product = product,
                        Quantity = Convert.ToDecimal(reader.GetValue(15))
                    };

                    results.Add(id, item);
                }
            }

            // An empty reader yields an empty collection.
            return results.Values;
        }

        /// <summary>
        /// Adds the tax in columns 7 to 11 of the current row to the product. A null tax id, as
        /// produced by the left join for a product without taxes, adds nothing. Any tax whose Id
        /// equals the row's id is treated as already present.
        /// </summary>
        private static void AddTax(IDataReader reader, Product product)
        {
            //Tax
            if (!reader.IsDBNull(7))
            {
                object taxId = reader.GetValue(7);

                if (!product.Taxes.Any(x => x.Id.Equals(taxId)))
                {
                    product.Taxes.Add(new Tax
                    {
                        Id = taxId,
                        Name = reader.GetString(8),
                        Rate = Convert.ToDecimal(reader.GetValue(9)),
                        IsFixed = reader.GetBoolean(10),
                        IsTaxOnTotal = reader.GetBoolean(11)
                    });
                }
            }
        }
    }
}

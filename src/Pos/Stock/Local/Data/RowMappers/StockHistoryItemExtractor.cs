/*
 * Turns the rows of the stock history query for one product into history entries and carries a
 * running stock balance through them. The opening balance comes from the first row. Each entry
 * records the balance before it in PreviousStockQuantity and the balance after it in
 * QuantityInStock. That only holds when rows arrive in stock-date order, which is how the query
 * sorts them. Document types are cached by id, so entries of the same type share one DocumentType
 * object.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Pos.Stock.Local.Data.RowMappers
{
    public class StockHistoryItemExtractor : IDataExtractor<StockHistoryItem>
    {
        public IEnumerable<StockHistoryItem> Extract(IDataReader reader)
        {
            // Keyed by the raw document type id from column 2. The first row of each type builds
            // the object, and later rows of that type reuse it.
            var documentTypes = new Dictionary<object, DocumentType>();

            var stock = new List<StockHistoryItem>();

            // Null until the first row is read, then it holds the running balance. For an empty
            // reader it stays null and is never dereferenced, and the method returns an empty
            // list.
            decimal? quantity = null;

            while (reader.Read())
            {
                // The null check works as a first-row flag. Re-reading column 11 on later rows
                // would discard the balance accumulated so far.
                if (quantity == null)
                {
                    quantity = reader.GetDecimal(11);
                }

                var documentTypeKey = reader.GetValue(2);
                if (!documentTypes.ContainsKey(documentTypeKey))
                {
                    documentTypes.Add(documentTypeKey,
                        new DocumentType
                        {
                            DocumentCategory = new DocumentCategory(reader.GetValue(0), reader.GetString(1)) { LanguageKey = reader.GetString(19) },
                            Id = documentTypeKey,
                            Name = reader.GetString(3),
                            EditorType = (EditorType)reader.GetInt32(4),
                            StockDirection = (StockDirection)reader.GetInt32(5),
                            LanguageKey = reader.GetString(20)
                        });
                }

                // PreviousStockQuantity is captured here, before this row changes the balance.
                var histItem = new StockHistoryItem
                {
                    Document = new Document
                    {
                        DocumentType = documentTypes[documentTypeKey],
                        Id = reader.GetValue(6),
                        Number = reader.GetString(7),
                        Date = reader.GetDateTime(8),
                        StockDate = reader.GetDateTime(9),
                        Customer = reader.IsDBNull(12) ? null : new Customer
                        {
                            Id = reader.GetValue(12),
                            Name = reader.GetString(13) 
                        },
                        Warehouse = new Warehouse { Id = reader.GetValue(24)}
                    },
                    DocumentItem = new DocumentItem
                    {
                        Id = reader.GetValue(23),
                        Product = new Product
                        {
                            Id = reader.GetValue(14),
                            Code = reader.GetNullableString(15),
                            Name = reader.GetString(16),
                            MeasurementUnit = reader.IsDBNull(17) ? null : new MeasurementUnit { Name = reader.GetString(17) },
                            IsService = reader.GetBoolean(18),
                            Cost = reader.GetDecimal(21)
                        },
                        ExpectedQuantity = reader.GetDecimalOrZero(22),
                        Quantity = reader.GetDecimal(10),
                    },
                    Quantity = reader.GetDecimal(10),
                    PreviousStockQuantity = quantity.Value
                };

                // Service products never move the balance and always show zero in stock.
                if (!histItem.DocumentItem.Product.IsService)
                {
                    if (histItem.Document.DocumentType.EditorType != EditorType.InventoryCount)
                    {
                        // Any other stock-moving document type shifts the balance by the entry's
                        // ChangeQuantity.
                        quantity += histItem.ChangeQuantity;
                    }
                    else
                    {
                        // For a count, the row's quantity is the counted amount, not a movement.
                        // With a previous balance of 10 and a count of 7, Quantity becomes -3 and
                        // the balance becomes 7. The entry is matching only if ExpectedQuantity
                        // was 10. DocumentItem.Quantity keeps the counted 7.
                        var countedQuantity = histItem.Quantity;

                        histItem.Quantity = countedQuantity - histItem.PreviousStockQuantity;

                        histItem.IsMatchingExpectedQuantity = histItem.DocumentItem.ExpectedQuantity == histItem.PreviousStockQuantity;

                        quantity = countedQuantity;
                    }

                    histItem.QuantityInStock = quantity.Value;
                }
                else
                {
                    histItem.QuantityInStock = 0;
                }

                stock.Add(histItem);
            }

            return stock;
        }
    }
}

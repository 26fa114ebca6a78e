/*
 * Turns the rows of a stock history query into a running ledger of StockHistoryItem objects for
 * one product and warehouse. Rows are read in the order the reader gives them, which
 * GET_STOCK_HISTORY sorts by stock date. A running balance is carried from row to row: the first
 * row's column 11 seeds it, ordinary documents shift it by the item's ChangeQuantity, and
 * inventory documents replace it with the counted quantity. Each item keeps the balance before its
 * row as PreviousStockQuantity and the balance after it as QuantityInStock.
 */
using Brinevex.Data;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Pos.Stock.Networking.Data.RowMappers
{
    public class StockHistoryItemExtractor : IDataExtractor<StockHistoryItem>
    {
        public IEnumerable<StockHistoryItem> Extract(IDataReader reader)
        {
            // Keyed by the raw id value, so all rows with the same document type share one
            // DocumentType instance.
            Dictionary<object, DocumentType> documentTypes = new Dictionary<object, DocumentType>();

            List<StockHistoryItem> items = new List<StockHistoryItem>();

            //Previous stock quantity
            decimal? previousStockQuantity = null;

            while (reader.Read())
            {
                // Seeded only from the first row. Column 11 holds the same value on every row
                // because it is the @PreviousQuantity parameter echoed back by the query. An empty
                // reader never enters the loop and yields an empty list.
                if (!previousStockQuantity.HasValue)
                {
                    //First item is first record with total stock.
                    previousStockQuantity = reader.GetDecimal(11);
                }

                //Create DocumentType object
                object documentTypeId = reader.GetValue(2);

                if (!documentTypes.ContainsKey(documentTypeId))
                {
                    // Category and type details are read only the first time a type id appears,
                    // and later rows reuse this object.
                    documentTypes.Add(documentTypeId, new DocumentType
                    {
                        DocumentCategory = new DocumentCategory(reader.GetValue(0), reader.GetString(1))
                        {
                            LanguageKey = reader.GetString(19)
                        },
                        Id = documentTypeId,
                        Name = reader.GetString(3),
                        EditorType = (EditorType)reader.GetInt32(4),
                        StockDirection = (StockDirection)reader.GetInt32(5),
                        LanguageKey = reader.GetString(20)
                    });
                }

                // Column 10 fills both the item and its DocumentItem. PreviousStockQuantity is the
                // balance before this row is applied.
                StockHistoryItem item = new StockHistoryItem
                {
                    Document = new Document
                    {
                        DocumentType = documentTypes[documentTypeId],
                        Id = reader.GetValue(6),
                        Number = reader.GetString(7),
                        Date = reader.GetDateTime(8),
                        StockDate = reader.GetDateTime(9),
                        Customer = !reader.IsDBNull(12) ? new Customer
                        {
                            Id = reader.GetValue(12),
                            Name = reader.GetString(13)
                        }: null,
                        Warehouse = new Warehouse
                        {
                            Id = reader.GetValue(24)
                        }
                    },
                    DocumentItem = new Brinevex.Pos.Core.Models.DocumentItem
                    {
                        Id = reader.GetValue(23),
                        Product = new Product
                        {
                            Id = reader.GetValue(14),
                            Code = reader.GetNullableString(15),
                            Name = reader.GetString(16),
                            MeasurementUnit = !reader.IsDBNull(17) ? new MeasurementUnit
                            {
                                Name = reader.GetString(17)
                            }: null,
                            IsService = reader.GetBoolean(18),
                            Cost = Convert.ToDecimal(reader.GetValueOrDefault(21))
                        },
                        ExpectedQuantity = Convert.ToDecimal(reader.GetValueOrDefault(22)),
                        Quantity = Convert.ToDecimal(reader.GetValue(10))
                    },
                    Quantity = Convert.ToDecimal(reader.GetValue(10)),
                    PreviousStockQuantity = previousStockQuantity.Value,                    
                };

                // Services never touch the running balance, so a service row between two goods
                // rows leaves the second one's PreviousStockQuantity unchanged.
                if (!item.DocumentItem.Product.IsService)
                {
                    //Update previous quantity
                    if (item.Document.DocumentType.EditorType != EditorType.Inventory)
                    {
                        // For non-inventory documents the balance moves by whatever ChangeQuantity
                        // reports for this item.
                        previousStockQuantity += item.ChangeQuantity;
                    }
                    else
                    {
                        //Stock quantity for inventory editor type is fixed, so we have to caluclate change quantity and store current quantity for next item.
                        decimal quantity = item.Quantity;
                        // An inventory row stores the counted total, so it is turned into a delta.
                        // For example, with a balance of 10 and a count of 7, Quantity becomes -3,
                        // the next balance becomes 7, and the item matches only if its
                        // ExpectedQuantity is 10.
                        item.Quantity = quantity - item.PreviousStockQuantity;
                        item.IsMatchingExpectedQuantity = item.DocumentItem.ExpectedQuantity == item.PreviousStockQuantity;

                        previousStockQuantity = quantity;
                    }

                    // The balance after applying this row.
                    item.QuantityInStock = previousStockQuantity.Value;
                }
                else
                {
                    // Services report no stock of their own.
                    item.QuantityInStock = 0;
                }

                items.Add(item);
            }

            return items;
        }
    }
}

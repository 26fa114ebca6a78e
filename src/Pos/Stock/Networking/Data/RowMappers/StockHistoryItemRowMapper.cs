/*
 * Builds a StockHistoryItem from one row of the last-inventory queries in StockRepository, using
 * their column order: document id, number, date, stock date, type id, type name, expected
 * quantity, quantity. Column 6 is not read. Only Document and Quantity are filled, so
 * DocumentItem, Warehouse and the balance fields stay unset.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Data;

namespace Brinevex.Pos.Stock.Networking.Data.RowMappers
{
    /// <summary>
    /// Maps IDataReader row to StockHistoryItem.
    /// </summary>
    public class StockHistoryItemRowMapper : IRowMapper<StockHistoryItem>
    {
        public StockHistoryItem Map(IDataRecord record)
        {
            // Quantity comes from column 7, the counted DocumentItem quantity, not from the
            // expected quantity in column 6.
            return new StockHistoryItem
            {
                Document = new Document
                {
                    Id = record.GetValue(0),
                    Number = record.GetString(1),
                    Date = record.GetDateTime(2),                    
                    StockDate = record.GetDateTime(3),
                    DocumentType = new DocumentType
                    {
                        Id = record.GetValue(4),
                        Name = record.GetString(5)
                    }
                },
                Quantity = Convert.ToDecimal(record.GetValue(7))
            };
        }
    }
}

/*
 * Maps one row of the shared stock history column list to a minimal history entry. Only the
 * document's id, number, dates and type id and name are filled, plus the item quantity.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data;
using System.Data.SQLite;

namespace Brinevex.Pos.Stock.Local.Data.RowMappers
{
    public class StockHistoryItemRowMapper : IRowMapper<StockHistoryItem>
    {
        public StockHistoryItem Map(SQLiteDataReader record)
        {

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
                Quantity = record.GetDecimal(7),
            };
        }
    }
}

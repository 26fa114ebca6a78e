/*
 * Maps a row to a tax paired with an amount: columns 0 to 5 describe the Tax, and column 6 holds
 * the decimal value.
 */
using System.Text;
using System.Data.SQLite;
using System.Data;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class TaxAmountRowMapper : IRowMapper<TaxAmount>
    {
        public TaxAmount Map(SQLiteDataReader record)
        {
            // Code is the only column here read with a null-tolerant getter.
            return new TaxAmount()
            {
                Tax = new Tax()
                {
                    Id = record.GetValue(0),
                    Code = record.GetNullableString(1),
                    Name = record.GetString(2),
                    Rate = record.GetDecimal(3),
                    IsFixed = record.GetBoolean(4),
                    IsTaxOnTotal = record.GetBoolean(5),
                },
                Value = record.GetDecimal(6)
            };
        }
    }
}

/*
 * Maps a row to a Product that carries only its PLU, name and price, plus a single tax known just
 * by its code, which may be null.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;
using System.Text;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class FiscalProductRowMapper : IRowMapper<Product>
    {
        public Product Map(SQLiteDataReader record)
        {
            return new Product
            {
                PLU = record.GetInt32(0),
                Name = record.GetString(1),
                Taxes = new TaxList(new[] { new Tax { Code = record.GetNullableString(2) } }),
                Price = record.GetDecimal(3),
            };
        }
    }
}

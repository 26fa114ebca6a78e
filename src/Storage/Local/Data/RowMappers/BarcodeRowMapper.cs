/*
 * Maps a result row to a Barcode: column 1 supplies the barcode text to its constructor, and
 * column 0 supplies the identifier.
 */
using System.Text;
using System.Data.SQLite;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class BarcodeRowMapper : IRowMapper<Barcode>
    {
        public Barcode Map(SQLiteDataReader record)
        {
            return new Barcode(record.GetString(1))
            {
                Id = record.GetValue(0)
            };
        }
    }
}

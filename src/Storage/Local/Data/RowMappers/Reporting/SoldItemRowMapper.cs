/*
 * Maps a sold-item row to a product name, a group name that may be NULL, and a decimal quantity.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class SoldItemRowMapper : IRowMapper<SoldItem>
    {
        public SoldItem Map(SQLiteDataReader record)
        {
            return new SoldItem { Product = record.GetString(0), ProductGroup = record.GetNullableString(1), Quantity = record.GetDecimal(2) };
        }
    }
}

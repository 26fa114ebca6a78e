/*
 * Maps a two-column row to a chart item: a category that may be null and a decimal value.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class ChartItemRowMapper : IRowMapper<ChartItem>
    {
        public ChartItem Map(SQLiteDataReader record)
        {
            return new ChartItem { Category = record.GetNullableString(0), Value = record.GetDecimal(1) };
        }
    }
}

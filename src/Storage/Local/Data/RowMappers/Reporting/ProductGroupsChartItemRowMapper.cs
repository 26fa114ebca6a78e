using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class ProductGroupsChartItemRowMapper : IRowMapper<ChartItem>
    {
        /// <summary>
        /// Products without a group come as one row with a NULL name, kept as a null Category.
        /// </summary>
        public ChartItem Map(SQLiteDataReader record)
        {
            return new ChartItem { Category = record.GetNullableString(0), Value = record.GetDecimal(1) };
        }
    }
}

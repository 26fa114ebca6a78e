using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class MonthlyChartItemRowMapper : IRowMapper<ChartItem>
    {
        /// <summary>
        /// The month comes as "01" to "12" and is kept as its number, 1 to 12.
        /// </summary>
        public ChartItem Map(SQLiteDataReader record)
        {
            return new ChartItem { Category = Convert.ToInt32(record.GetString(0)).ToString(), Value = record.GetDecimal(1) };
        }
    }
}

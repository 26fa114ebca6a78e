using Brinevex.Data;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers.Reporting
{
    /// <summary>
    /// Maps a (month, sales) row; the category is the month number, 1 to 12.
    /// </summary>
    public class MonthlyChartItemRowMapper : IRowMapper<ChartItem>
    {
        public ChartItem Map(IDataRecord record)
        {
            return new ChartItem
            {
                Category = Convert.ToInt32(record.GetValue(0)).ToString(),
                Value = record.ToDecimal(1)
            };
        }
    }
}

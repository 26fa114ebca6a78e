using Brinevex.Data;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers.Reporting
{
    /// <summary>
    /// Maps a (category, figure) row: an hour, a product name or a customer name, and its total
    /// or count.
    /// </summary>
    public class ChartItemRowMapper : IRowMapper<ChartItem>
    {
        public ChartItem Map(IDataRecord record)
        {
            return new ChartItem
            {
                Category = Convert.ToString(record.GetValue(0)),
                Value = record.ToDecimal(1)
            };
        }
    }
}

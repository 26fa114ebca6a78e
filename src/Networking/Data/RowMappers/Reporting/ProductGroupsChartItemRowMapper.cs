using Brinevex.Data;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers.Reporting
{
    /// <summary>
    /// Maps a (group name, total) row. Products without a group form one row whose name is NULL,
    /// so its category is null.
    /// </summary>
    public class ProductGroupsChartItemRowMapper : IRowMapper<ChartItem>
    {
        public ChartItem Map(IDataRecord record)
        {
            return new ChartItem
            {
                Category = record.GetNullableString(0),
                Value = record.ToDecimal(1)
            };
        }
    }
}

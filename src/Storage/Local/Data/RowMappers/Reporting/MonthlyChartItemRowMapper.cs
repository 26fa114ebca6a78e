using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class MonthlyChartItemRowMapper : IRowMapper<ChartItem>
    {
    }
}

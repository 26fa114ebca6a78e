using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class TaxReportExtractor : IDataExtractor<TaxReport>
    {
    }
}

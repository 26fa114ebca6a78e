using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Brinevex.Storage.Local.Data.RowMappers.Reporting
{
    public partial class TaxReportExtractor : IDataExtractor<TaxReport>
    {
        /// <summary>
        /// Sums the rows per tax; items without tax form one report whose Tax is null. An item is
        /// counted once in each tax's Total, whichever number of rows it brings.
        /// </summary>
        public IEnumerable<TaxReport> Extract(IDataReader reader)
        {
            var reports = new Dictionary<string, TaxReport>();
            var items = new HashSet<string>();

            while (reader.Read())
            {
                var taxKey = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString();

                if (!reports.TryGetValue(taxKey, out var report))
                {
                    report = new TaxReport
                    {
                        Tax = reader.IsDBNull(1) ? null : new Tax { Id = reader.GetValue(1), Name = reader.GetString(2), Rate = reader.GetDecimal(3), IsFixed = reader.GetBoolean(4) }
                    };
                    reports.Add(taxKey, report);
                }

                report.Amount += reader.GetDecimalOrZero(5);

                if (items.Add(taxKey + "/" + reader.GetValue(0)))
                {
                    report.Total += reader.GetDecimalOrZero(6);
                }
            }

            return reports.Values.ToList();
        }
    }
}

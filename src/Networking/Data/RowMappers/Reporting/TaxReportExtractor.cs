using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers.Reporting
{
    /// <summary>
    /// Sums the rows (item, tax, signed tax amount, signed item total) per tax. Items without tax
    /// come with NULL tax columns and are summed into one report whose Tax is null.
    /// </summary>
    public class TaxReportExtractor : IDataExtractor<TaxReport>
    {
        public IEnumerable<TaxReport> Extract(IDataReader reader)
        {
            var reports = new Dictionary<object, TaxReport>();

            while (reader.Read())
            {
                object taxId = reader.GetValue(1);

                TaxReport report;
                if (!reports.TryGetValue(taxId, out report))
                {
                    report = new TaxReport
                    {
                        Tax = taxId == DBNull.Value ? null : new Tax
                        {
                            Id = taxId,
                            Name = reader.GetNullableString(2),
                            Rate = reader.ToDecimal(3),
                            IsFixed = reader.GetBoolean(4)
                        }
                    };
                    reports.Add(taxId, report);
                }

                report.Amount += reader.ToDecimalOrZero(5);
                report.Total += reader.ToDecimal(6);
            }

            return reports.Values;
        }
    }
}

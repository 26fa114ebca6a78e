using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Reads Z reports. There is one Z report sequence for the whole database file.
    /// </summary>
    public class ZReportRepository : DataRepository<ZReport>
    {
        private static readonly string SELECT_LAST_Z_REPORT_NUMBER = "SELECT COALESCE(MAX(Number), 0) FROM ZReport";

        /// <summary>
        /// Both ends of the date range are inclusive.
        /// </summary>
        private static readonly string SELECT_Z_REPORTS = "SELECT Id, Number, FromDocumentId, ToDocumentId, DateCreated FROM ZReport WHERE DateCreated >= :From AND DateCreated <= :To";
        private static readonly string SELECT_Z_REPORT_BY_NUMBER = "SELECT Id, Number, FromDocumentId, ToDocumentId, DateCreated FROM ZReport WHERE Number = :Number";

        private static readonly ZReportRowMapper rowMapper = new ZReportRowMapper();

        /// <summary>
        /// Returns the last Z report number, or 0 when there is none.
        /// </summary>
        public int GetLastZReportNumber()
        {
            return Convert.ToInt32(Get<long>(SELECT_LAST_Z_REPORT_NUMBER));
        }

        public IEnumerable<ZReport> GetZReports(DateTime from, DateTime to)
        {
            return GetList(SELECT_Z_REPORTS, new[] { new SQLiteQueryParameter("From", from), new SQLiteQueryParameter("To", to) }, rowMapper);
        }

        /// <summary>
        /// Returns the Z report with the given number, or null when there is none.
        /// </summary>
        public ZReport GetZReport(int zReportNumber)
        {
            return Get(SELECT_Z_REPORT_BY_NUMBER, SQLiteQueryParameter.Single("Number", zReportNumber), rowMapper);
        }
    }
}

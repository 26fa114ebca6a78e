using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Reads and writes Z reports. There is one Z report sequence for the whole database file.
    /// </summary>
    public class ZReportRepository : DataRepository<ZReport>
    {
        private static readonly string SELECT_LAST_Z_REPORT_NUMBER = "SELECT COALESCE(MAX(Number), 0) FROM ZReport";

        private static readonly string INSERT = "INSERT INTO ZReport (Number, FromDocumentId, ToDocumentId, DateCreated) VALUES (:Number, :FromDocumentId, :ToDocumentId, :DateCreated)";

        private static readonly string
            SELECT_FIRST_OPEN_DOCUMENT_ID = "SELECT COALESCE(MIN(Id), 0) FROM Document WHERE Id > (SELECT COALESCE(MAX(ToDocumentId), 0) FROM ZReport)",
            SELECT_LAST_OPEN_DOCUMENT_ID = "SELECT COALESCE(MAX(Id), 0) FROM Document WHERE Id > (SELECT COALESCE(MAX(ToDocumentId), 0) FROM ZReport)";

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

        /// <summary>
        /// Returns the first document id that is waiting for a Z report, or 0 when there is none.
        /// </summary>
        public object GetFirstOpenDocumentId()
        {
            return Get<long>(SELECT_FIRST_OPEN_DOCUMENT_ID);
        }

        /// <summary>
        /// Returns the last document id that is waiting for a Z report, or 0 when there is none.
        /// </summary>
        public object GetLastOpenDocumentId()
        {
            return Get<long>(SELECT_LAST_OPEN_DOCUMENT_ID);
        }

        public override bool Insert(ZReport entity)
        {
            long id;
            int inserted = Execute(INSERT,
                new[]
                {
                    new SQLiteQueryParameter("Number", entity.Number),
                    new SQLiteQueryParameter("FromDocumentId", entity.FromDocumentId),
                    new SQLiteQueryParameter("ToDocumentId", entity.ToDocumentId),
                    new SQLiteQueryParameter("DateCreated", entity.DateCreated == DateTime.MinValue ? DateTime.Now : entity.DateCreated)
                },
                out id);
            entity.Id = id;

            return inserted > 0;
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

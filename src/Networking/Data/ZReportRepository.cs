using Brinevex.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Brinevex.Pos.Core.Models;
using Brinevex.Networking.Data.RowMappers;

namespace Brinevex.Networking.Data
{
    public class ZReportRepository : EntityRepository<ZReport>
    {
        static readonly string
            SELECT_LAST_Z_REPORT_DOCUMENT_ID = "SELECT COALESCE(MAX(ToDocumentId), 0) FROM ZReport WHERE CashRegisterId=@CashRegisterId",
            SELECT_LAST_Z_REPORT_NUMBER = "SELECT COALESCE(MAX(Number), 0) FROM ZReport WHERE CashRegisterId=@CashRegisterId";

        static readonly string INSERT = "INSERT INTO ZReport (CashRegisterId, Number, FromDocumentId, ToDocumentId, DateCreated) OUTPUT INSERTED.[Id] VALUES (@CashRegisterId, @Number, @FromDocumentId, @ToDocumentId, @DateCreated)";

        static readonly string
            SELECT_FIRST_OPEN_DOCUMENT_ID = "SELECT COALESCE(MIN(Id),0) FROM Document WHERE CashRegisterId=@CashRegisterId AND Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId)",
            SELECT_LAST_OPEN_DOCUMENT_ID = "SELECT COALESCE(MAX(Id),0) FROM Document WHERE CashRegisterId=@CashRegisterId AND Id > (SELECT COALESCE(MAX(ToDocumentId),0) FROM ZReport WHERE CashRegisterId=@CashRegisterId)";

        /// <summary>
        /// Both ends of the date range are inclusive.
        /// </summary>
        static readonly string SELECT_Z_REPORTS = "SELECT Id, Number, FromDocumentId, ToDocumentId, DateCreated FROM ZReport WHERE CashRegisterId=@CashRegisterId AND DateCreated >= @From AND DateCreated <= @To";
        static readonly string SELECT_Z_REPORT_BY_NUMBER = "SELECT Id, Number, FromDocumentId, ToDocumentId, DateCreated FROM ZReport WHERE CashRegisterId=@CashRegisterId AND Number=@Number";

        static readonly ZReportRowMapper rowMapper = new ZReportRowMapper();

        /// <summary>
        /// Returns the last document id of the last Z report.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <returns>Last Z report document Id.</returns>
        public int GetLastZReportDocumentId(object cashRegisterId)
        {
            return Convert.ToInt32(this.Get<object>(SELECT_LAST_Z_REPORT_DOCUMENT_ID, QueryParameter.Single("CashRegisterId", cashRegisterId)));
        }
        /// <summary>
        /// Returns the last Z report number.
        /// </summary>
        /// <returns>Last Z report due number.</returns>
        public int GetLastZReportNumber(object cashRegisterId)
        {
            return Convert.ToInt32(this.Get<object>(SELECT_LAST_Z_REPORT_NUMBER, QueryParameter.Single("CashRegisterId", cashRegisterId)));
        }

        /// <summary>
        /// Returns the first document id that is waiting for a Z report.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <returns>First document id waiting for Z report.</returns>
        public object GetFirstOpenDocumentId(object cashRegisterId)
        {
            // The value is an int boxed as object.
            return Convert.ToInt32(this.Get<object>(SELECT_FIRST_OPEN_DOCUMENT_ID, QueryParameter.Single("CashRegisterId", cashRegisterId)));
        }

        /// <summary>
        /// Returns last document id that is waiting for a Z report.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <returns>Last document id waiting for Z report.</returns>
        public object GetLastOpenDocumentId(object cashRegisterId)
        {
            return Convert.ToInt32(this.Get<object>(SELECT_LAST_OPEN_DOCUMENT_ID, QueryParameter.Single("CashRegisterId", cashRegisterId)));
        }

        public override bool Insert(ZReport entity)
        {
            var id = this.Get<int>(INSERT,
                new QueryParameter("CashRegisterId", entity.CashRegister.Id),
                new QueryParameter("Number", entity.Number),
                new QueryParameter("FromDocumentId", entity.FromDocumentId),
                new QueryParameter("ToDocumentId", entity.ToDocumentId),
                new QueryParameter("DateCreated", entity.DateCreated == DateTime.MinValue ? DateTime.Now : entity.DateCreated));

            // The id is copied to the entity only when the insert returned a positive id.
            if (id > 0)
            {
                entity.Id = id;
            }

            return id > 0;
        }

        /// <summary>
        /// Gets list of Z report for selected date range.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <param name="from">From date.</param>
        /// <param name="to">To date.</param>
        /// <returns>IEnumerable<ZReport></returns>
        public IEnumerable<ZReport> GetZReports(object cashRegisterId, DateTime from, DateTime to)
        {
            return this.GetList<ZReport>(SELECT_Z_REPORTS, new QueryParameter("CashRegisterId", cashRegisterId), new QueryParameter("From", from), new QueryParameter("To", to), rowMapper);
        }

        /// <summary>
        /// Gets a single instance for the specified Z report number.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <param name="zReportNumber">Z report number.</param>
        /// <returns>ZReport or null, if not found.</returns>
        public ZReport GetZReport(object cashRegisterId, int zReportNumber)
        {
            return this.Get<ZReport>(SELECT_Z_REPORT_BY_NUMBER,
                new QueryParameter("CashRegisterId", cashRegisterId),
                new QueryParameter("Number", zReportNumber), rowMapper);
        }
    }
}

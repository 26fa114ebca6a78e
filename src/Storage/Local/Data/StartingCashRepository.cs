/*
 * Stores and reads starting-cash records in a local SQLite StartingCash table, joined to User so
 * each record carries its user's id and name. A record counts as open while its ZReportNumber is
 * null, and closing stamps every open record with a Z report number in one update. After that,
 * those records can be fetched by that number. Every read uses the same _SELECT column list and
 * the one shared row mapper instance.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Storage.Local.Data
{
    public class StartingCashRepository : Repository
    {
        /// <summary>
        /// Because of the inner join, a record whose UserId has no matching User row is left out of
        /// every read.
        /// </summary>
        private static readonly string _SELECT = "SELECT SC.Id, U.Id, U.FirstName, U.LastName, SC.Amount, SC.Description, SC.StartingCashType, SC.ZReportNumber, SC.DateCreated FROM StartingCash SC INNER JOIN User AS U ON U.Id = SC.UserId";
        
        private static readonly string SELECT_OPEN_RECORDS = _SELECT + " WHERE SC.ZReportNumber IS NULL";

        private static readonly string SELECT_RECORDS_BY_Z_REPORT_NUMBER = _SELECT + " WHERE SC.ZReportNumber = :Number";

        /// <summary>
        /// ZReportNumber is not among the inserted columns, so it is never set here.
        /// </summary>
        private static readonly string INSERT_RECORD = "INSERT INTO StartingCash (UserId, Amount, Description, StartingCashType, DateCreated) " +
            "VALUES (:UserId, :Amount, :Description, :StartingCashType, :DateCreated)";

        private static readonly string COUNT_OPEN_RECORDS = "SELECT COUNT(*) FROM StartingCash WHERE ZReportNumber IS NULL";

        private static readonly string CLOSE_OPEN_RECORDS = "UPDATE StartingCash SET ZReportNumber = :number WHERE ZReportNumber IS NULL";

        private static readonly StartingCashRecordRowMapper startingCashRecordRowMapper = new StartingCashRecordRowMapper();

        public void Insert(StartingCashRecord record)
        {
            long id = 0;

            Execute(INSERT_RECORD,
                new SQLiteQueryParameter[]
                {
                    new SQLiteQueryParameter("UserId", record.User.Id),
                    new SQLiteQueryParameter("Amount", record.Amount),
                    new SQLiteQueryParameter("Description", record.Description),
                    new SQLiteQueryParameter("StartingCashType", (int)record.StartingCashType),
                    new SQLiteQueryParameter("DateCreated", record.DateCreated)
                },
                out id);

            // Copies the id that Execute returns through its out parameter, so the caller's object
            // holds the new row id once Insert returns.
            record.Id = id;
        }


        public bool OpenStartingCashExists()
        {
            // The COUNT query returns a scalar that is converted to an int, so one open record is
            // enough to return true.
            return Convert.ToInt32(Get<object>(COUNT_OPEN_RECORDS)) > 0;
        }

        public void CloseOpenStartingCashRecords(int zReportNumber)
        {
            // The update has no id filter, so it stamps every row whose ZReportNumber is null at
            // the time it runs, including rows inserted after an earlier read of open records.
            Execute(CLOSE_OPEN_RECORDS, SQLiteQueryParameter.Single("number", zReportNumber));
        }

        public IEnumerable<StartingCashRecord> GetOpenStartingCashRecords()
        {
            return GetList(SELECT_OPEN_RECORDS, startingCashRecordRowMapper);
        }

        /// <summary>
        /// Every starting cash record, open or closed.
        /// </summary>
        public IEnumerable<StartingCashRecord> GetStartingCashRecords()
        {
            return GetList(_SELECT, startingCashRecordRowMapper);
        }

        internal IEnumerable<StartingCashRecord> GetStartingCashRecordsForZReport(int zReportNumber)
        {
            return GetList(SELECT_RECORDS_BY_Z_REPORT_NUMBER, 
                SQLiteQueryParameter.Single("Number", zReportNumber),
                startingCashRecordRowMapper);
        }
    }
}

/*
 * Stores and reads starting cash records, each tied to a user and optionally to a cash register. A
 * record is open while its ZReportNumber is null and closed once a Z report number is written to
 * it. Insert adds records, OpenStartingCashExists and GetOpenStartingCashRecords read a register's
 * open ones, CloseOpenStartingCashRecords or SetZReportNumber close them, and
 * GetStartingCashRecordsForZReport reads back those closed under a number. Both list reads share
 * one column list and one row mapper.
 */
using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Networking.Data
{
    public class StartingCashRepository : Repository
    {
        /// <summary>
        /// The inner join on User drops any record whose user row is missing, while the left join
        /// keeps records with no cash register, leaving CR.Id and CR.Name null. SC.Id and CR.Id
        /// both come back named Id, so they differ only by position in this list.
        /// </summary>
        static readonly string _SELECT = @"SELECT	SC.Id, 
		                                                    U.Id AS UserId, 
		                                                    U.FirstName, 
		                                                    U.LastName, 
		                                                    SC.Amount, 
		                                                    SC.Description, 
		                                                    SC.StartingCashType, 
		                                                    SC.ZReportNumber,
		                                                    CR.Id,
		                                                    CR.Name, 
		                                                    SC.DateCreated
                                                    FROM    StartingCash AS SC INNER JOIN
                                                            [User] AS U ON U.Id = SC.UserId
		                                                    LEFT JOIN CashRegister CR ON CR.Id = SC.CashRegisterId";

        /// <summary>
        /// SQL equality never matches a null CashRegisterId, so records inserted without a cash
        /// register are never returned as open here.
        /// </summary>
        static readonly string SELECT_OPEN_RECORDS = string.Concat(_SELECT, " WHERE SC.CashRegisterId = @CashRegisterId AND SC.ZReportNumber IS NULL");

        static readonly string INSERT_RECORD = "INSERT INTO StartingCash (UserId, CashRegisterId, Amount, Description, StartingCashType, DateCreated) OUTPUT INSERTED.[Id] VALUES (@UserId, @CashRegisterId, @Amount, @Description, @StartingCashType, @DateCreated)";

        /// <summary>
        /// Uses the same open filter as SELECT_OPEN_RECORDS, so OpenStartingCashExists and
        /// GetOpenStartingCashRecords agree on which records are open.
        /// </summary>
        static readonly string COUNT_OPEN_RECORDS = "SELECT COUNT(*) FROM StartingCash WHERE CashRegisterId = @CashRegisterId AND ZReportNumber IS NULL";

        static readonly string CLOSE_OPEN_RECORDS = "UPDATE StartingCash SET ZReportNumber = @Number WHERE CashRegisterId = @CashRegisterId AND ZReportNumber IS NULL";

        static readonly string SET_Z_REPORT_NUMBER = "UPDATE StartingCash SET ZReportNumber = @Number WHERE Id = @Id";

        static readonly string SELECT_RECORDS_BY_Z_REPORT_NUMBER = string.Concat(_SELECT, " WHERE SC.CashRegisterId = @CashRegisterId AND SC.ZReportNumber = @Number");

        /// <summary>
        /// A single static mapper serves both list reads in every instance.
        /// </summary>
        static readonly StartingCashRecordRowMapper startingCashRecordRowMapper = new StartingCashRecordRowMapper();

        /// <summary>
        /// Insert new starting cash record.
        /// </summary>
        /// <param name="record">Staring cash record.</param>
        public void Insert(StartingCashRecord record)
        {
            // The key from OUTPUT INSERTED is written back into record.Id; record.User must be set
            // because its Id is read directly, while a null CashRegister passes a null register
            // id.
            record.Id = Get<int>(INSERT_RECORD,
                new QueryParameter("UserId", record.User.Id),
                new QueryParameter("CashRegisterId", record.CashRegister?.Id),
                new QueryParameter("Amount", record.Amount),
                new QueryParameter("Description", record.Description),
                new QueryParameter("StartingCashType", record.StartingCashType),
                new QueryParameter("DateCreated", record.DateCreated));
        }

        /// <summary>
        /// Checks whether open starting cash record exists.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <returns>True if open starting cash exists, false otherwise.</returns>
        public bool OpenStartingCashExists(object cashRegisterId)
        {
            return this.Get<int>(COUNT_OPEN_RECORDS, QueryParameter.Single("CashRegisterId", cashRegisterId)) > 0;
        }

        /// <summary>
        /// Closes all starting cash records from last Z report.
        /// </summary>
        /// <param name="report">Z report.</param>
        public void CloseOpenStartingCashRecords(ZReport report)
        {
            // For example, register 3 with open records 10 and 11 and a report numbered 7 leaves
            // both with ZReportNumber 7, so GetOpenStartingCashRecords(3) then returns nothing and
            // GetStartingCashRecordsForZReport(3, 7) returns both; read open records before this
            // call if needed. report.CashRegister must be non-null.
            this.Execute(CLOSE_OPEN_RECORDS,
                new QueryParameter("CashRegisterId", report.CashRegister.Id),
                new QueryParameter("Number", report.Number));
        }

        /// <summary>
        /// Writes the record's Z report number; a record with a number is closed.
        /// </summary>
        public void SetZReportNumber(StartingCashRecord record)
        {
            // Touches only the row matching record.Id, unlike CloseOpenStartingCashRecords, which
            // stamps every open record of a register.
            this.Execute(SET_Z_REPORT_NUMBER,
                new QueryParameter("Id", record.Id),
                new QueryParameter("Number", record.ZReportNumber));
        }

        /// <summary>
        /// Gets open staring cash records.
        /// </summary>
        /// <returns>IEnumerable<StartingCashRecord></returns>
        public IEnumerable<StartingCashRecord> GetOpenStartingCashRecords(object cashRegisterId)
        {
            return this.GetList<StartingCashRecord>(SELECT_OPEN_RECORDS,
                QueryParameter.Single("CashRegisterId", cashRegisterId),
                startingCashRecordRowMapper);
        }

        /// <summary>
        /// Returns a list of staring cash transaction, used to print a Z report.
        /// </summary>
        /// <param name="cashRegisterId">Cash register id.</param>
        /// <param name="zReportNumber">Z report number.</param>
        /// <returns>IEnumerable<StartingCashRecord></returns>
        internal IEnumerable<StartingCashRecord> GetStartingCashRecordsForZReport(object cashRegisterId, int zReportNumber)
        {
            return this.GetList<StartingCashRecord>(
                    SELECT_RECORDS_BY_Z_REPORT_NUMBER,
                    new QueryParameter("CashRegisterId", cashRegisterId),
                    new QueryParameter("Number", zReportNumber),
                    startingCashRecordRowMapper);
        }
    }
}

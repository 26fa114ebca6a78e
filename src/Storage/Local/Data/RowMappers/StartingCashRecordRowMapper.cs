/*
 * Maps one row to a StartingCashRecord, with the user's id and names nested as a User. The integer
 * in column 6 is cast straight to StartingCashType without a range check, and ZReportNumber in
 * column 7 is read as a nullable int.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class StartingCashRecordRowMapper : IRowMapper<StartingCashRecord>
    {
        public StartingCashRecord Map(SQLiteDataReader record)
        {
            return new StartingCashRecord
            {
                Id = record.GetValue(0),
                User = new User
                {
                    Id = record.GetValue(1),
                    FirstName = record.GetNullableString(2),
                    LastName = record.GetNullableString(3)
                },
                Amount = record.GetDecimal(4),
                Description = record.GetNullableString(5),
                StartingCashType = (StartingCashType)record.GetInt32(6),
                ZReportNumber = record.GetNullableInt32(7),
                DateCreated = record.GetDateTime(8)
            };
        }
    }
}

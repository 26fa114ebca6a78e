/*
 * Maps one record to a StartingCashRecord together with its user and an optional cash register.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class StartingCashRecordRowMapper : IRowMapper<StartingCashRecord>
    {
        public StartingCashRecord Map(IDataRecord record)
        {
            // Column 4 is read with GetDouble and then turned into a decimal by Convert.ToDecimal,
            // so 12.5 becomes 12.5m. ZReportNumber is read as a nullable int. CashRegister stays
            // null when column 8 is DBNull; otherwise its Id keeps the raw column value, unlike
            // DocumentExtractor, which reads that id as an int.
            var cashRecord = new StartingCashRecord
            {
                Id = record.GetValue(0),
                User = new User
                {
                    Id = record.GetValue(1),
                    FirstName = record.GetNullableString(2),
                    LastName = record.GetNullableString(3)
                },
                Amount = Convert.ToDecimal(record.GetDouble(4)),
                Description = record.GetNullableString(5),
                StartingCashType = (StartingCashType)record.GetInt32(6),
                ZReportNumber = record.GetNullableInt32(7),
                CashRegister = record.IsDBNull(8) ? null : new CashRegister()
                {
                    Id = record.GetValue(8),
                    Name = record.GetNullableString(9)
                },
                DateCreated = record.GetDateTime(10)
            };

            return cashRecord;
        }
    }
}

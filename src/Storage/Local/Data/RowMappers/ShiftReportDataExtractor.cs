/*
 * Groups payments per user into ShiftReport objects. Each row carries a user id and names (columns
 * 0 to 2), one payment type (columns 3 and 4) and an amount (column 5). A user's first row creates
 * the report, and every row, including that first one, adds a Payment to that user's list. For
 * example, a user with three rows gets three payments.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ShiftReportDataExtractor : IDataExtractor<ShiftReport>
    {
        public IEnumerable<ShiftReport> Extract(IDataReader reader)
        {
            var shifts = new Dictionary<object, ShiftReport>();

            while (reader.Read())
            {
                var userId = reader.GetValue(0);
                ShiftReport current;

                if(shifts.ContainsKey(userId))
                {
                    current = shifts[userId];
                }
                else
                {
                    current = new ShiftReport();
                    current.User = new User
                    {
                        Id = userId,
                        FirstName = reader.GetNullableString(1),
                        LastName = reader.GetNullableString(2)
                    };
                    current.Payments = new List<Payment>();

                    shifts.Add(userId, current);
                }

                // The user's names come only from that user's first row.
                current.Payments.Add(new Payment(new PaymentType(reader.GetValue(3), reader.GetNullableString(4)), reader.GetDecimal(5)));
            }

            return shifts.Values;
        }
    }
}

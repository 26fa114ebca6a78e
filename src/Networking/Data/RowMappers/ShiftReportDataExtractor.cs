/*
 * Groups payment rows per user into ShiftReport objects. The first row for a user id in column 0
 * creates the report and its user from columns 1 and 2, and every row, including that first one,
 * adds one Payment built from a payment type id, name and amount in columns 3 to 5. Rows of one
 * user need not be adjacent.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class ShiftReportDataExtractor : IDataExtractor<ShiftReport>
    {
        public IEnumerable<ShiftReport> Extract(IDataReader reader)
        {
            var groups = new Dictionary<object, ShiftReport>();

            while (reader.Read())
            {
                object userId = reader.GetValue(0);

                ShiftReport data = null;

                if (groups.ContainsKey(userId))
                {
                    data = groups[userId];
                }
                else
                {
                    data = new ShiftReport();

                    data.User = new User()
                    {
                        Id = userId,
                        FirstName = reader.GetNullableString(1),
                        LastName = reader.GetNullableString(2),
                    };

                    data.Payments = new List<Payment>();

                    groups.Add(userId, data);
                }

                // Rows are not merged by payment type, so two rows with the same type give two
                // separate payments in the list.
                data.Payments.Add(new Payment(
                    new PaymentType(
                        reader.GetValue(3), 
                        reader.GetNullableString(4)),
                    reader.ToDecimal(5)));
            }

            // An empty reader yields no reports; reports come back in the dictionary's enumeration
            // order.
            return groups.Values;
        }
    }
}

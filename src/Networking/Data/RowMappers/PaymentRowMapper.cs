/*
 * Maps one record to a Payment with its PaymentType, reading the type from columns 1 to 3 and 6
 * around the payment's amount in 4 and date in 5.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class PaymentRowMapper : IRowMapper<Payment>
    {
        public Payment Map(IDataRecord record)
        {
            // Only Id, Name, MarkAsPaid and OpenCashDrawer of the payment type are set; its other
            // properties keep their defaults.
            return new Payment()
            {
                Id = record.GetValue(0),
                PaymentType = new PaymentType()
                {
                    Id = record.GetValue(1),
                    Name = record.GetString(2),
                    MarkAsPaid = record.GetBoolean(3),
                    OpenCashDrawer = record.GetBoolean(6)
                },
                Amount = record.ToDecimal(4),
                Date = record.GetDateTime(5)
            };
        }
    }
}

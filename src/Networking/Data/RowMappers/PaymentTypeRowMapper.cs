/*
 * Maps one record to a fully populated PaymentType, reading its thirteen properties from columns 0
 * to 12 in order.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class PaymentTypeRowMapper : IRowMapper<PaymentType>
    {
        public PaymentType Map(IDataRecord record)
        {
            // Only Code and ShortcutKey go through GetNullableString; the flag and ordinal columns
            // are read with GetBoolean and GetInt32 without null checks, so the query must return
            // a value in each.
            return new PaymentType
            {
                Id = record.GetValue(0),
                Name = record.GetString(1),
                Code = record.GetNullableString(2),
                IsCustomerRequired = record.GetBoolean(3),
                IsFiscal = record.GetBoolean(4),
                IsSlipRequired = record.GetBoolean(5),
                IsChangeAllowed = record.GetBoolean(6),
                Ordinal = record.GetInt32(7),
                IsEnabled = record.GetBoolean(8),
                IsQuickPayment = record.GetBoolean(9),
                OpenCashDrawer = record.GetBoolean(10),
                ShortcutKey = record.GetNullableString(11),
                MarkAsPaid = record.GetBoolean(12)
            };
        }
    }
}

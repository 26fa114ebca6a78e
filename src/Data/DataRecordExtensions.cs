/*
 * Reads a column by index and turns a database NULL into null, zero or default(T) instead of
 * DBNull, converting other values with the invariant culture.
 */
using System;
using System.Data;
using System.Globalization;

namespace Brinevex.Data
{
    public static class DataRecordExtensions
    {
        public static string GetNullableString(this IDataRecord record, int index)
        {
            object value = record.GetValue(index);
            // The invariant culture keeps number formats fixed, so 2.5 gives "2.5" under any
            // current culture.
            return value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int? GetNullableInt32(this IDataRecord record, int index)
        {
            object value = record.GetValue(index);
            return value == DBNull.Value ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static decimal GetDecimalOrZero(this IDataRecord record, int index)
        {
            object value = record.GetValue(index);
            // A NULL reads as 0m, so it cannot be told apart from a stored zero.
            return value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives default(T) for a NULL column, otherwise the value converted to T.
        /// </summary>
        public static T GetValueOrDefault<T>(this IDataRecord record, int index)
        {
            // A NULL gives default(T), so a NULL read as int gives 0, while the same NULL read as
            // int? gives null.
            return DataConversion.ConvertTo<T>(record.GetValue(index));
        }

        /// <summary>
        /// Gives null for a NULL column, otherwise the value as read.
        /// </summary>
        public static object GetValueOrDefault(this IDataRecord record, int index)
        {
            // Unlike the generic overload, this one returns the value as read, with no conversion.
            object value = record.GetValue(index);
            return value == DBNull.Value ? null : value;
        }
    }
}

using System;
using System.Data;
using System.Globalization;

namespace Brinevex.Data.SQLite
{
    public static class DataReaderExtensions
    {
        public static string GetNullableString(this IDataReader reader, int index)
        {
            object value = reader.GetValue(index);
            return value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int? GetNullableInt32(this IDataReader reader, int index)
        {
            object value = reader.GetValue(index);
            return value == DBNull.Value ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static decimal GetDecimalOrZero(this IDataReader reader, int index)
        {
            object value = reader.GetValue(index);
            return value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public static DateTime? GetNullableDateTime(this IDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? (DateTime?)null : reader.GetDateTime(index);
        }
    }
}

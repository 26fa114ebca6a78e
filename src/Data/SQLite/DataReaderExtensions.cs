/*
 * Extension methods that read possibly NULL columns of an IDataReader by index. The first three
 * pass the reader on to DataRecordExtensions; the date reader does its own NULL check.
 */
using System;
using System.Data;

namespace Brinevex.Data.SQLite
{
    public static class DataReaderExtensions
    {
        public static string GetNullableString(this IDataReader reader, int index)
        {
            return DataRecordExtensions.GetNullableString(reader, index);
        }

        public static int? GetNullableInt32(this IDataReader reader, int index)
        {
            return DataRecordExtensions.GetNullableInt32(reader, index);
        }

        public static decimal GetDecimalOrZero(this IDataReader reader, int index)
        {
            return DataRecordExtensions.GetDecimalOrZero(reader, index);
        }

        public static DateTime? GetNullableDateTime(this IDataReader reader, int index)
        {
            // IsDBNull is checked first, so a NULL column gives null and GetDateTime only runs on
            // a value.
            return reader.IsDBNull(index) ? (DateTime?)null : reader.GetDateTime(index);
        }
    }
}

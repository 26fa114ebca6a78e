/*
 * Extension helpers that read a column by index through the indexer and convert it with Convert.
 * The OrZero variants check IsDBNull first and return 0 for a database null, where the plain
 * variants would throw, since Convert cannot turn DBNull into a number.
 */
using System;
using System.Data;

namespace Brinevex.Networking.Data
{
    public static class DataReaderExtension
    {
        public static decimal ToDecimal(this IDataReader reader, int index)
        {
            return Convert.ToDecimal(reader[index]);
        }

        public static decimal ToDecimal(this IDataRecord record, int index)
        {
            return Convert.ToDecimal(record[index]);
        }

        public static float ToFloat(this IDataRecord record, int index)
        {
            return Convert.ToSingle(record[index]);
        }

        public static decimal ToDecimalOrZero(this IDataRecord record, int index)
        {
            if (!record.IsDBNull(index))
            {
                return Convert.ToDecimal(record[index]);
            }
            return 0;
        }

        public static decimal ToDecimalOrZero(this IDataReader reader, int index)
        {
            if (!reader.IsDBNull(index))
            {
                return Convert.ToDecimal(reader[index]);
            }
            return 0;
        }
    }
}

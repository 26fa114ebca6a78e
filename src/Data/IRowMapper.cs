/*
 * Maps the current row of a record to a single T, called once for each row read.
 */
using System.Data;

namespace Brinevex.Data
{
    public interface IRowMapper<T>
    {
        T Map(IDataRecord record);
    }
}

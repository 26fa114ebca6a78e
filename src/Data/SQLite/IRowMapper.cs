/*
 * Turns the reader's current row into a T; callers call Read.
 */
using System.Data.SQLite;

namespace Brinevex.Data.SQLite
{
    public interface IRowMapper<T>
    {
        T Map(SQLiteDataReader record);
    }
}

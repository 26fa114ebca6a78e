/*
 * Maps a row to an EntityDate made of the id in column 0 and the value in column 1, which is read
 * as a nullable date.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class EntityDateRowMapper : IRowMapper<EntityDate>
    {
        public EntityDate Map(SQLiteDataReader record)
        {
            return new EntityDate(record.GetValue(0), record.GetNullableDateTime(1));
        }
    }
}

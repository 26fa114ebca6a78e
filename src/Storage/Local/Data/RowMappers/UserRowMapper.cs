/*
 * Maps a user row, where the first name, last name and email may be NULL, while the access level
 * is read as an integer and the enabled flag as a boolean.
 */
using System.Data.SQLite;
using System.Data;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class UserRowMapper : IRowMapper<User>
    {
        public User Map(SQLiteDataReader record)
        {
            return new User()
            {
                Id = record.GetValue(0),
                FirstName = record.GetNullableString(1),
                LastName = record.GetNullableString(2),
                AccessLevel = record.GetInt32(3),
                IsEnabled = record.GetBoolean(4),
                Email = record.GetNullableString(5)
            };
        }
    }
}

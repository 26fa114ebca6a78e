/*
 * Maps one record to a User with id, names, access level, enabled flag and email in columns 0 to
 * 5; only the names and email go through GetNullableString.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class UserRowMapper : IRowMapper<User>
    {
        public User Map(IDataRecord record)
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

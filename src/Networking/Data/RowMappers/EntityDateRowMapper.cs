/*
 * Maps a record to an EntityDate from the id in column 0 and column 1 read as a nullable DateTime.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class EntityDateRowMapper : IRowMapper<EntityDate>
    {
        public EntityDate Map(IDataRecord record)
        {
            return new EntityDate(record.GetValue(0), record.GetValueOrDefault<DateTime?>(1));
        }
    }
}

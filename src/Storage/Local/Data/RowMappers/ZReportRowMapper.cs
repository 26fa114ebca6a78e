/*
 * Maps a Z report row to its number, its creation time, and the From and To document ids, which
 * are kept as raw column values.
 */
using System.Data.SQLite;
using System.Data;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ZReportRowMapper : IRowMapper<ZReport>
    {
        public ZReport Map(SQLiteDataReader record)
        {
            return new ZReport()
            {
                Id = record.GetValue(0),
                Number = record.GetInt32(1),
                FromDocumentId = record.GetValue(2),
                ToDocumentId = record.GetValue(3),
                DateCreated = record.GetDateTime(4)
            };
        }
    }
}

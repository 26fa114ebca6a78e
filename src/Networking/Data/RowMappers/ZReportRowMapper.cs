/*
 * Maps one record to a ZReport; the document bounds in columns 2 and 3 keep their raw column
 * values like the id, while the number is read as an int.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class ZReportRowMapper : IRowMapper<ZReport>
    {
        public ZReport Map(IDataRecord record)
        {
            return new ZReport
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

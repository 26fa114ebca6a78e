/*
 * Maps one data record to a Barcode, taking its value from column 1 and its identifier from column
 * 0.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class BarcodeRowMapper : IRowMapper<Barcode>
    {
        public Barcode Map(IDataRecord record)
        {
            return new Barcode(record.GetString(1))
            {
                Id = record.GetValue(0)
            };
        }
    }
}

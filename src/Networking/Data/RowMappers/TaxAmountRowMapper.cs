/*
 * Maps one record to a TaxAmount: the tax definition from columns 0 to 5 and the amount from
 * column 6.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class TaxAmountRowMapper : IRowMapper<TaxAmount>
    {
        public TaxAmount Map(IDataRecord record)
        {
            // A new Tax is built for each record, so two amounts for the same tax hold separate
            // Tax instances; Name is read with GetString here, unlike the taxes in
            // DocumentExtractor.
            return new TaxAmount()
            {
                Tax = new Tax
                {
                    Id = record.GetValue(0),
                    Code = record.GetNullableString(1),
                    Name = record.GetString(2),
                    Rate = record.GetDecimal(3),
                    IsFixed = record.GetBoolean(4),
                    IsTaxOnTotal = record.GetBoolean(5)
                },
                Value = record.ToDecimal(6)
            };
        }
    }
}

using Brinevex.Data;
using Brinevex.Pos.Core.Models.Reporting;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers.Reporting
{
    /// <summary>
    /// Maps a (product name, group name, net quantity) row; the group is null for products
    /// without one.
    /// </summary>
    public class SoldItemRowMapper : IRowMapper<SoldItem>
    {
        public SoldItem Map(IDataRecord record)
        {
            return new SoldItem
            {
                Product = record.GetString(0),
                ProductGroup = record.GetNullableString(1),
                Quantity = record.ToDecimal(2)
            };
        }
    }
}

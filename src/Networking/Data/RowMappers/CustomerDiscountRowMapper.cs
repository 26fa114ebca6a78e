/*
 * Turns one result row into a customer discount, choosing the discounted item's type from the
 * target code in column 0 and filling that item with only its id and name.
 */
using System.Data;
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data.RowMappers
{
    /// <summary>
    /// Represents type that maps from row to <see cref="CustomerDiscount"/> instance.
    /// </summary>
    public class CustomerDiscountRowMapper : IRowMapper<CustomerDiscount>
    {
        /// <inheritdoc/>
        public CustomerDiscount Map(IDataRecord record)
        {
            var discountType = (DiscountTarget)record.GetInt32(0);
            var itemId = record.GetValue(1);
            PosItem item = null;

            // Only the Product target yields a Product; every other target value, including codes
            // not in the enum, becomes a ProductGroup. Both read the name from column 3.
            if (discountType == DiscountTarget.Product)
            {
                item = new Product { Id = itemId, Name = record.GetString(3) };
            }
            else
            {
                item = new ProductGroup { Id = itemId, Name = record.GetString(3) };
            }

            return new CustomerDiscount
            {
                DiscountType = discountType,
                Value = record.ToDecimal(2),
                Item = item
            };
        }
    }
}

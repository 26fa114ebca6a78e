/*
 * Maps a customer discount row and builds its target item as either a Product or a ProductGroup,
 * depending on the discount type in column 0.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;
using System.Text;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class CustomerDiscountRowMapper : IRowMapper<CustomerDiscount>
    {
        public CustomerDiscount Map(SQLiteDataReader record)
        {
            var discountType = (DiscountTarget)record.GetInt32(0);
            var itemId = record.GetValue(1);

            // Any discount type other than Product yields a ProductGroup, and both kinds get the
            // id from column 1 and the name from column 3.
            PosItem item = discountType == DiscountTarget.Product ?
                 new Product()
                 {
                     Id = itemId,
                     Name = record.GetString(3)
                 }
                : new ProductGroup()
                {
                    Id = itemId,
                    Name = record.GetString(3)
                };

            return new CustomerDiscount()
            {
                DiscountType = discountType,
                Value = record.GetDecimal(2),
                Item = item
            };
        }
    }
}

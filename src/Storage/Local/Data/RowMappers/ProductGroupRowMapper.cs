/*
 * Maps a product group row, including an optional parent group known only by its id and an
 * optional image read as a byte array.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;
using System.Text;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ProductGroupRowMapper : IRowMapper<ProductGroup>
    {
        public ProductGroup Map(SQLiteDataReader record)
        {
            // A NULL in column 2 means no parent, and a NULL in column 4 means no image.
            return new ProductGroup()
            {
                Id = record.GetValue(0),
                Name = record.GetString(1),
                Group = !record.IsDBNull(2) ? new ProductGroup()
                {
                    Id = record.GetValue(2),
                } : null,
                Color = record.GetNullableString(3),
                Image = !record.IsDBNull(4) ? record[4] as byte[] : null,
                Rank = record.GetInt32(5),
            };
        }
    }
}

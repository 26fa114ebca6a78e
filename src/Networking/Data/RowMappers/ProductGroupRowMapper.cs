/*
 * Maps a row to a product group; a non-NULL column 2 gives a parent group that holds only its id.
 */
using System.Data;
using Brinevex.Data;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data.RowMappers
{
    /// <summary>
    /// Represents type that maps from row to <see cref="ProductGroup"/> instance.
    /// </summary>
    public class ProductGroupRowMapper : IRowMapper<ProductGroup>
    {
        /// <inheritdoc/>
        public ProductGroup Map(IDataRecord record)
        {
            // The image in column 4 goes through an as cast, so a non-NULL value that is not a
            // byte array also yields null.
            var group = new ProductGroup
            {
                Id = record.GetValue(0),
                Name = record.GetString(1),
                Group = record.IsDBNull(2) ? null : new ProductGroup
                {
                    Id = record.GetValue(2)
                },
                Color = record.GetNullableString(3),
                Image = record.IsDBNull(4) ? null : record[4] as byte[],
                Rank = record.GetInt32(5)
            };

            return group;
        }
    }
}

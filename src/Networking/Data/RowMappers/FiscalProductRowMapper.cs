/*
 * Maps a four-column row to a product that carries just its PLU, name, price and a single tax
 * known only by its code.
 */
using System;
using System.Data;
using Brinevex.Data;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data.RowMappers
{
    /// <summary>
    /// Represents type that maps from row to <see cref="Product"/> instance.
    /// </summary>
    public class FiscalProductRowMapper : IRowMapper<Product>
    {
        /// <inheritdoc/>
        public Product Map(IDataRecord record)
        {
            // Column 3 is read as a double and converted to decimal. The tax list always has
            // exactly one entry, and its code may be null.
            var product = new Product
            {
                PLU = record.GetInt32(0),
                Name = record.GetString(1),
                Taxes = new TaxList(new[] {
                    new Tax
                    {
                        Code = record.GetNullableString(2)
                    } }),
                Price = Convert.ToDecimal(record.GetDouble(3))
            };

            return product;
        }
    }
}

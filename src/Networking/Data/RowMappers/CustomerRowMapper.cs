/*
 * Builds a customer from a flat row of 24 columns holding identity, address fields, contact
 * details, flags, the due date period and created and updated timestamps, with the country spread
 * over columns 12 to 14.
 */
using System;
using System.Data;
using Brinevex.Data;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data.RowMappers
{
    /// <summary>
    /// Represents type that maps from row to <see cref="Customer"/> instance.
    /// </summary>
    public class CustomerRowMapper : IRowMapper<Customer>
    {
        /// <inheritdoc/>
        public Customer Map(IDataRecord record)
        {
            // Each value is read by position, so the query's select list must match these indexes
            // exactly. A NULL in column 12 leaves Country null and skips columns 13 and 14; when
            // the country is present, its name in column 14 is read with the plain GetString
            // rather than a nullable getter. Name (2), the flags (17 to 19 and 21) and
            // DueDatePeriod (20) are also read with non-nullable getters.
            var customer = new Customer
            {
                Id = record.GetValue(0),
                Code = record.GetNullableString(1),
                Name = record.GetString(2),
                TaxNumber = record.GetNullableString(3),
                StreetName = record.GetNullableString(4),
                AdditionalStreetName = record.GetNullableString(5),
                BuildingNumber = record.GetNullableString(6),
                PlotIdentification = record.GetNullableString(7),
                CitySubdivisionName = record.GetNullableString(8),
                PostalCode = record.GetNullableString(9),
                City = record.GetNullableString(10),
                CountrySubentity = record.GetNullableString(11),
                Country = record.IsDBNull(12) ? null : new Country
                {
                    Id = record.GetValue(12),
                    Code = record.GetNullableString(13),
                    Name = record.GetString(14)
                },
                Email = record.GetNullableString(15),
                PhoneNumber = record.GetNullableString(16),
                IsEnabled = record.GetBoolean(17),
                IsCustomer = record.GetBoolean(18),
                IsSupplier = record.GetBoolean(19),
                DueDatePeriod = record.GetInt32(20),
                IsTaxExempt = record.GetBoolean(21),
                DateCreated = record.GetValueOrDefault<DateTime?>(22),
                DateUpdated = record.GetValueOrDefault<DateTime?>(23)
            };

            return customer;
        }
    }
}

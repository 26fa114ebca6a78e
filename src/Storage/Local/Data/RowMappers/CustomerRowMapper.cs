using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;
using System.Text;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    /// <summary>
    /// Maps one customer row including an optional country joined in columns 12 to 14.
    /// </summary>
    public class CustomerRowMapper : IRowMapper<Customer>
    {
        public Customer Map(SQLiteDataReader record)
        {
            // Most address and contact fields may be NULL and map to null strings; Name, the flags
            // and DueDatePeriod must be present.
            // The country is built only when column 12 is not NULL; a row with no country leaves
            // Country null, and then columns 13 and 14 are never read.
            return new Customer()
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
                Country = !record.IsDBNull(12) ?
                new Country()
                {
                    Id = record.GetValue(12),
                    Code = record.GetNullableString(13),
                    Name = record.GetString(14),
                } : null,
                Email = record.GetNullableString(15),
                PhoneNumber = record.GetNullableString(16),
                IsEnabled = record.GetBoolean(17),
                IsCustomer = record.GetBoolean(18),
                IsSupplier = record.GetBoolean(19),
                DueDatePeriod = record.GetInt32(20),
                IsTaxExempt = record.GetBoolean(21),
                DateCreated = record.GetNullableDateTime(22),
                DateUpdated = record.GetNullableDateTime(23)
            };
        }
    }
}

/*
 * Builds a Company from one data record whose columns are read by fixed position: the address runs
 * from columns 2 to 9, the country from 10 to 12, and the bank account from 17 and 18.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class CompanyRowMapper : IRowMapper<Company>
    {
        public Company Map(IDataRecord record)
        {
            // Columns 1 and 12 are read with plain GetString rather than GetNullableString, so the
            // query must always return a value there. The logo is null when column 16 is DBNull,
            // and also when its value is not a byte array, because of the as cast. A Country and a
            // BankAccount are always created, even when all of their columns are empty.
            return new Company
            {
                Id = record.GetValue(0),
                Name = record.GetString(1),
                StreetName = record.GetNullableString(2),
                AdditionalStreetName = record.GetNullableString(3),
                BuildingNumber = record.GetNullableString(4),
                PlotIdentification = record.GetNullableString(5),
                CitySubdivisionName = record.GetNullableString(6),
                PostalCode = record.GetNullableString(7),
                City = record.GetNullableString(8),
                CountrySubentity = record.GetNullableString(9),
                Country = new Country()
                {
                    Id = record.GetValue(10),
                    Code = record.GetNullableString(11),
                    Name = record.GetString(12),
                },
                TaxNumber = record.GetNullableString(13),
                Email = record.GetNullableString(14),
                PhoneNumber = record.GetNullableString(15),
                Logo = record.IsDBNull(16) ? null : record[16] as byte[],
                BankAccount = new BankAccount()
                {
                    Number = record.GetNullableString(17),
                    BankDetails = record.GetNullableString(18)
                }
            };
        }
    }
}

/*
 * Turns one SQLite result row into a Company by fixed column positions, so the feeding SELECT must
 * put its values at positions 0 to 18 in exactly this order. The company's country (columns 10 to
 * 12) and bank account (17 and 18) are read from the same row, so their values must be joined into
 * that query.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class CompanyRowMapper : IRowMapper<Company>
    {
        public Company Map(SQLiteDataReader record)
        {
            // A Country and a BankAccount are created on every call, even when all their columns
            // are empty. Logo is the only nested value that can be null: either column 16 is NULL,
            // or the `as` cast finds a value that is not a byte array.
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
                Country = new Country
                {
                    Id = record.GetValue(10),
                    Code = record.GetNullableString(11),
                    Name = record.GetString(12)
                },
                TaxNumber = record.GetNullableString(13),
                Email = record.GetNullableString(14),
                PhoneNumber = record.GetNullableString(15),
                Logo = record.IsDBNull(16) ? null : record[16] as byte[],
                BankAccount = new BankAccount
                {
                    Number = record.GetNullableString(17),
                    BankDetails = record.GetNullableString(18)
                }
            };
        }
    }
}

/*
 * Reads and writes the single company record, joined with its country, in the local database.
 * GetCompany takes the first joined row and turns it into a Company through a shared row mapper.
 * Save binds the company's fields to named parameters and writes them under the fixed key 1.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;

namespace Brinevex.Storage.Local.Data
{
    public class CompanyRepository : Repository
    {
        /// <summary>
        /// The inner join drops a company whose CountryId matches no Country row, so such a record
        /// reads back as no company. LIMIT 1 returns only the first row if several exist. The
        /// result holds two Id and two Name columns, one pair from Company and one from Country,
        /// which names alone cannot tell apart. This column order has to stay in step with
        /// CompanyRowMapper.
        /// </summary>
        static readonly string SELECT = @"  SELECT C.Id,
                                                           C.Name,
                                                           C.StreetName,
                                                           C.AdditionalStreetName,
                                                           C.BuildingNumber,
                                                           C.PlotIdentification,
                                                           C.CitySubdivisionName,
                                                           C.PostalCode,
                                                           C.City,
                                                           C.CountrySubentity,
                                                           CT.Id,
                                                           CT.Code,
                                                           CT.Name,
                                                           C.TaxNumber,
                                                           C.Email,
                                                           C.PhoneNumber,
                                                           C.Logo,
                                                           C.BankAccountNumber,
                                                           C.BankDetails
                                                      FROM Company C INNER JOIN Country CT ON CT.Id = C.CountryId LIMIT 1";

        /// <summary>
        /// Id is always 1, so every save targets the same key. When that key already exists,
        /// REPLACE deletes the old row and inserts the new one, which resets any Company column not
        /// listed here to its default. Each :Name placeholder must match a parameter name built in
        /// Save.
        /// </summary>
        static readonly string SAVE = @"INSERT OR REPLACE INTO Company (
                                                            Id,
                                                            Name,
                                                            PostalCode,
                                                            City,
                                                            CountryId,
                                                            TaxNumber,
                                                            Email,
                                                            PhoneNumber,
                                                            Logo,
                                                            BankAccountNumber,
                                                            BankDetails,
                                                            StreetName,
                                                            AdditionalStreetName,
                                                            BuildingNumber,
                                                            PlotIdentification,
                                                            CitySubdivisionName,
                                                            CountrySubentity
                                                          )
                                                            VALUES (
                                                            1,
                                                            :Name,
                                                            :PostalCode,
                                                            :City,
                                                            :CountryId,
                                                            :TaxNumber,
                                                            :Email,
                                                            :PhoneNumber,
                                                            :Logo,
                                                            :BankAccountNumber,
                                                            :BankDetails,
                                                            :StreetName,
                                                            :AdditionalStreetName,
                                                            :BuildingNumber,
                                                            :PlotIdentification,
                                                            :CitySubdivisionName,
                                                            :CountrySubentity
                                                          )";

        /// <summary>
        /// One mapper instance is shared by all repositories of this type.
        /// </summary>
        static readonly CompanyRowMapper companyRowMapper = new CompanyRowMapper();

        public Company GetCompany()
        {
            return Get<Company>(SELECT, companyRowMapper);
        }

        public void Save(Company company)
        {
            // Null-conditional access keeps optional parts optional. Without a Country, CountryId
            // is bound as null, which the join in SELECT then cannot match; without a BankAccount,
            // both bank fields are bound as null. For example, a company saved with Country null
            // is written, but GetCompany then finds no joined row for it.
            SQLiteQueryParameter[] parameters = new SQLiteQueryParameter[]{
                new SQLiteQueryParameter("Name", company.Name),
                new SQLiteQueryParameter("PostalCode", company.PostalCode),
                new SQLiteQueryParameter("City", company.City),
                new SQLiteQueryParameter("CountryId", company.Country?.Id),
                new SQLiteQueryParameter("TaxNumber", company.TaxNumber),
                new SQLiteQueryParameter("Email", company.Email),
                new SQLiteQueryParameter("PhoneNumber", company.PhoneNumber),
                new SQLiteQueryParameter("Logo", company.Logo),
                new SQLiteQueryParameter("BankAccountNumber", company.BankAccount?.Number),
                new SQLiteQueryParameter("BankDetails", company.BankAccount?.BankDetails),
                new SQLiteQueryParameter("StreetName", company.StreetName),
                new SQLiteQueryParameter("AdditionalStreetName", company.AdditionalStreetName),
                new SQLiteQueryParameter("BuildingNumber", company.BuildingNumber),
                new SQLiteQueryParameter("PlotIdentification", company.PlotIdentification),
                new SQLiteQueryParameter("CitySubdivisionName", company.CitySubdivisionName),
                new SQLiteQueryParameter("CountrySubentity", company.CountrySubentity),

            };

            // Save reports nothing back; the affected-row count from Execute is discarded.
            Execute(SAVE, parameters);
        }
    }
}

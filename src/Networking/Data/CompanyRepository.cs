/*
 * Reads and writes the single company profile kept in the Company table. GetCompany runs a one-row
 * select joined to Country and hands the row to a shared row mapper. Save binds every editable
 * company field to named parameters and first tries an update of the row with Id 1, inserting a
 * new row only when that update touches nothing. Both statements use one parameter array, so their
 * parameter names must stay in step.
 */
using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Relies on the Repository base for Get and Execute and holds no per-instance state, since its
    /// queries and mapper are all static.
    /// </summary>
    public class CompanyRepository : Repository
    {
        /// <summary>
        /// TOP 1 yields at most one row, and the inner join drops a company whose CountryId has no
        /// matching Country row, so such a company is not returned. Id and Name each appear twice,
        /// once for Company and once for Country, and the country columns sit between
        /// CountrySubentity and TaxNumber; the mapper receives them in exactly this order.
        /// </summary>
        private static readonly string SELECT = @"SELECT TOP 1 C.Id,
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
                                                 FROM Company C INNER JOIN Country CT ON CT.Id = C.CountryId";


        /// <summary>
        /// Supplies no Id value; each @ name here must match a QueryParameter name built in Save,
        /// since the same array is passed to this statement.
        /// </summary>
        private static readonly string INSERT = @"INSERT INTO [Company]
                                                           ([Name]
                                                           ,[PostalCode]
                                                           ,[City]
                                                           ,[CountryId]
                                                           ,[TaxNumber]
                                                           ,[Email]
                                                           ,[PhoneNumber]
                                                           ,[Logo]
                                                           ,[BankAccountNumber]
                                                           ,[BankDetails]
                                                           ,[StreetName]
                                                           ,[AdditionalStreetName]
                                                           ,[BuildingNumber]
                                                           ,[PlotIdentification]
                                                           ,[CitySubdivisionName]
                                                           ,[CountrySubentity])
                                                     VALUES
                                                          (@Name,
                                                           @PostalCode,
                                                           @City,
                                                           @CountryId,
                                                           @TaxNumber,
                                                           @Email,
                                                           @PhoneNumber,
                                                           @Logo,
                                                           @BankAccountNumber,
                                                           @BankDetails,
                                                           @StreetName,
                                                           @AdditionalStreetName,
                                                           @BuildingNumber,
                                                           @PlotIdentification,
                                                           @CitySubdivisionName,
                                                           @CountrySubentity)";

        /// <summary>
        /// Writes every column except Id, and only to the row whose Id is 1, whatever Id the passed
        /// company carries; Save reads the affected count to decide whether to insert.
        /// </summary>
        private static readonly string UPDATE = @"  UPDATE [Company]
                                                       SET [Name] = @Name
                                                          ,[PostalCode] = @PostalCode
                                                          ,[City] = @City
                                                          ,[CountryId] = @CountryId
                                                          ,[TaxNumber] = @TaxNumber
                                                          ,[Email] = @Email
                                                          ,[PhoneNumber] = @PhoneNumber
                                                          ,[Logo] = @Logo
                                                          ,[BankAccountNumber] = @BankAccountNumber
                                                          ,[BankDetails] = @BankDetails
                                                          ,[StreetName] = @StreetName
                                                          ,[AdditionalStreetName] = @AdditionalStreetName
                                                          ,[BuildingNumber] = @BuildingNumber
                                                          ,[PlotIdentification] = @PlotIdentification
                                                          ,[CitySubdivisionName] = @CitySubdivisionName
                                                          ,[CountrySubentity] = @CountrySubentity
                                                    WHERE Id=1";

        /// <summary>
        /// One mapper instance shared by every CompanyRepository object, used to turn the selected
        /// row into a Company.
        /// </summary>
        private static readonly CompanyRowMapper companyRowMapper = new CompanyRowMapper();

        /// <summary>
        /// Passes the select and the shared mapper to the base Get, which performs the read.
        /// </summary>
        public Company GetCompany()
        {
            return Get(SELECT, companyRowMapper);
        }

        /// <summary>
        /// Works as an upsert keyed on the fixed Id 1; company.Id is never read.
        /// </summary>
        public void Save(Company company)
        {
            // A null Country or BankAccount does not throw here: the null-conditional accesses
            // pass null for CountryId, BankAccountNumber and BankDetails. Logo alone is built as
            // an ImageQueryParameter rather than a plain QueryParameter.
            var queryParameters = new QueryParameter[]
            {
                new QueryParameter("Name", company.Name),
                new QueryParameter("PostalCode", company.PostalCode),
                new QueryParameter("City", company.City),
                new QueryParameter("CountryId", company.Country?.Id),
                new QueryParameter("TaxNumber", company.TaxNumber),
                new QueryParameter("Email", company.Email),
                new QueryParameter("PhoneNumber", company.PhoneNumber),
                new ImageQueryParameter("Logo", company.Logo),
                new QueryParameter("BankAccountNumber", company.BankAccount?.Number),
                new QueryParameter("BankDetails", company.BankAccount?.BankDetails),
                new QueryParameter("StreetName", company.StreetName),
                new QueryParameter("AdditionalStreetName", company.AdditionalStreetName),
                new QueryParameter("BuildingNumber", company.BuildingNumber),
                new QueryParameter("PlotIdentification", company.PlotIdentification),
                new QueryParameter("CitySubdivisionName", company.CitySubdivisionName),
                new QueryParameter("CountrySubentity", company.CountrySubentity),
            };

            // Update first: when the row with Id 1 exists its fields are overwritten, and affected
            // holds the number of rows changed.
            var affected = Execute(UPDATE, queryParameters);
            // Zero means no row with Id 1 exists yet, for example on the first save into an empty
            // table, so the same parameters go to the insert instead.
            if (affected == 0)
            {
                Execute(INSERT, queryParameters);
            }
        }
    }
}

/*
 * Reads and saves the single company record. Save first makes sure the company's country exists as
 * a stored row, then saves the company.
 */
using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;

namespace Brinevex.Networking.Services
{
    public class CompanyService : ICompanyService
    {
        private CompanyRepository companyRepository = new CompanyRepository();

        private CountryRepository countryRepository = new CountryRepository();

        public Company GetCompany()
        {
            // Callers get an empty Company rather than null when nothing is stored.
            return companyRepository.GetCompany() ?? new Company();
        }

        public void Save(Company company)
        {
            var countryExists = false;
            if (company.Country?.Id != null)
            {
                countryExists = countryRepository.Exists(company.Country.Id);
            }

            // If the country has no Id or its Id is not stored, it is matched by code. Example: a
            // code that matches a stored row with Id 5 sets the country's Id to 5 and inserts
            // nothing. A GetIdByCode result of 0 means no match, so the country is inserted as
            // new.
            if (!countryExists && company.Country != null)
            {
                // If country does not exist, but its code exists, 
                // use existing country's Id.
                var existing = countryRepository.GetIdByCode(company.Country.Code);
                if (existing == 0)
                {
                    countryRepository.Insert(company.Country);
                }
                else
                {
                    company.Country.Id = existing;
                }
            }

            companyRepository.Save(company);
        }

    }
}

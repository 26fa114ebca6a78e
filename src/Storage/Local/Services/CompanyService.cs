/*
 * Reads and writes the single company record through two repositories set up by the shared base.
 * The company is cached after its first read and the cache is cleared on save. Before saving, its
 * country is matched to an existing country row by id or by code, or inserted if neither matches.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;

namespace Brinevex.Storage.Local.Services
{
    public class CompanyService : LocalService, ICompanyService
    {
        private CompanyRepository companyRepository;
        private CountryRepository countryRepository;

        /// <summary>
        /// Filled lazily by GetCompany and set back to null by Save, so the next read goes to the
        /// database again.
        /// </summary>
        private Company cachedCompany;

        public CompanyService() : base()
        {
            this.InitializeRepositories();
        }

        public CompanyService(String databaseFile) : base(databaseFile)
        {
            this.InitializeRepositories();
        }

        private void InitializeRepositories()
        {
            this.companyRepository = this.InitializeRepository<CompanyRepository>();
            this.countryRepository = this.InitializeRepository<CountryRepository>();
        }

        public Company GetCompany()
        {
            if (this.cachedCompany == null)
            {
                // When no company is stored, a new empty Company is cached and returned, so
                // callers never get null.
                this.cachedCompany = this.companyRepository.GetCompany() ?? new Company();
            }

            return this.cachedCompany;
        }

        public void Save(Company company)
        {
            bool countryExists = false;

            // A country with an id only counts as existing when the repository confirms that id.
            // Otherwise it is resolved by code below.
            if (company.Country?.Id != null)
            {
                countryExists = this.countryRepository.Exists(company.Country.Id);
            }

            if (!countryExists && company.Country != null)
            {
                var countryId = this.countryRepository.GetIdByCode(company.Country.Code);

                // A result of 0 means no country has this code, so the country is inserted.
                // Otherwise the existing id is copied onto the object and no duplicate is created.
                if (countryId == 0)
                {
                    this.countryRepository.Insert(company.Country);
                }
                else
                {
                    company.Country.Id = countryId;
                }
            }

            this.companyRepository.Save(company);

            // Drops the cache so GetCompany reloads the saved state instead of returning the old
            // object.
            this.cachedCompany = null;
        }

        public override void Dispose(Boolean disposing)
        {
            this.companyRepository.Dispose();
            this.countryRepository.Dispose();
            base.Dispose(disposing);
        }
    }
}

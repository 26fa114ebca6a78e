/*
 * Exposes customer and country data stored in the local database through a customer repository and
 * a country repository, which both constructors set up. Most methods pass straight through to
 * those repositories. Save and SaveCountry pick insert or update from whether the entity already
 * has an id. The customer with id 1 is the default customer: GetDefaultCustomer returns it and
 * Delete refuses to remove it.
 */
using Brinevex.Common.Logging;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Services
{
    public class CustomerService : LocalService, ICustomerService
    {
        private CustomerRepository customerRepository;
        private CountryRepository countryRepository;

        public CustomerService()
        {
            this.InitializeRepositories();
        }

        public CustomerService(String dataFile) : base(dataFile)
        {
            this.InitializeRepositories();
        }

        private void InitializeRepositories()
        {
            this.customerRepository = this.InitializeRepository<CustomerRepository>();
            this.countryRepository = this.InitializeRepository<CountryRepository>();
        }

        /// <summary>
        /// Saves customer to the database
        /// </summary>
        /// <param name="customer">Customer</param>
        public void Save(Customer customer)
        {
            // A null id marks a customer that has never been stored, so it is inserted. Any other
            // id updates the existing row.
            if (customer.Id == null)
            {
                this.customerRepository.Insert(customer);
            }
            else
            {
                this.customerRepository.Update(customer);
            }
        }

        public IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer)
        {
            return this.customerRepository.GetDiscounts(customer);
        }

        /// <summary>
        /// Gets a list of discounts for the customer and product
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="product">Product</param>
        public IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer, Product product)
        {
            // Only the two ids are passed on, so both arguments must be non-null even though the
            // ids themselves may be.
            return this.customerRepository.GetDiscounts(customer.Id, product.Id);
        }

        /// <summary>
        /// Gets cusomters from database
        /// </summary>
        public IEnumerable<Customer> GetCustomers()
        {
            return this.customerRepository.All();
        }

        /// <summary>
        /// Deletes the customer from the database
        /// </summary>
        /// <param name="customer">Customer</param>
        public void Delete(Customer customer)
        {
            // Id 1 is the row GetDefaultCustomer returns, so it is protected here. Convert.ToInt32
            // accepts the boxed id whatever its numeric type, so a long 1 is caught too. A null id
            // skips this check and goes straight to the repository.
            if (customer.Id != null && Convert.ToInt32(customer.Id) == 1)
            {
                throw new Exception("Default customer cannot be deleted.");
            }

            // The raw id is passed through, so a null id reaches the repository unchecked.
            this.customerRepository.Delete(customer.Id);
        }

        /// <summary>
        /// Gets a customer by id
        /// </summary>
        /// <param name="id">Customer id</param>
        /// <returns>Customer</returns>
        public Customer GetCustomer(Object id)
        {
            return this.customerRepository.GetById(id);
        }

        #region Country

        /// <summary>
        /// Gets a list of countries
        /// </summary>
        /// <returns>List of countries</returns>
        public IEnumerable<Country> GetCountries()
        {
            return this.countryRepository.All();
        }

        /// <summary>
        /// Saves the country
        /// </summary>
        /// <param name="country">Country</param>
        public void SaveCountry(Country country)
        {
            // Uses the same rule as customer Save: a null id means insert and any other id means
            // update.
            if (country.Id == null)
            {
                this.countryRepository.Insert(country);
            }
            else
            {
                this.countryRepository.Update(country);
            }
        }

        /// <summary>
        /// Delete the country
        /// </summary>
        /// <param name="country">Country</param>
        public void DeleteCountry(Country country)
        {
            this.countryRepository.Delete(country.Id);
        }

        /// <summary>
        /// Gets a country by id
        /// </summary>
        /// <param name="id">Country id</param>
        public Country GetCountry(Object id)
        {
            return this.countryRepository.GetById(id);
        }

        #endregion

        /// <summary>
        /// Uses the fixed id 1, the same value Delete guards against removing.
        /// </summary>
        public Customer GetDefaultCustomer()
        {
            return this.customerRepository.GetById(1);
        }
        /// <summary>
        /// The base is disposed before the two repositories here, while CompanyService disposes its
        /// repositories first.
        /// </summary>
        public override void Dispose(Boolean disposing)
        {
            base.Dispose(disposing);

            this.customerRepository.Dispose();
            this.countryRepository.Dispose();
        }

        public IEnumerable<String> GetLoyaltyCards(object id)
        {
            return this.customerRepository.GetLoyaltyCards(id);
        }

        public Customer FindbyLoyaltyCard(string loyaltyCardNumber)
        {
            return this.customerRepository.FindByLoyaltyCard(loyaltyCardNumber);
        }

        public IEnumerable<Customer> GetEnabledCustomers(bool suppliers, bool customers)
        {
            return this.customerRepository.GetEnabledCustomers(suppliers, customers);
        }

        public bool HasCustomers()
        {
            return this.customerRepository.HasCustomers();
        }

        public Customer FindSimilar(Customer customer)
        {
            return this.customerRepository.FindSimilar(customer);
        }

        public void Import(IEnumerable<Customer> customers)
        {
            this.customerRepository.Import(customers);
        }
    }
}

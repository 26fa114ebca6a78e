/*
 * Delegates customer and country operations to one CustomerRepository and one CountryRepository,
 * both created with the service. Save and SaveCountry insert when Id is null and update otherwise.
 * The customer with Id 1 is the default: GetDefaultCustomer loads it and Delete refuses to remove
 * it.
 */
using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Networking.Services
{
    public class CustomerService : ICustomerService
    {
        private CustomerRepository customerRepository = new CustomerRepository();
        private CountryRepository countryRepository = new CountryRepository();

        public void Save(Customer customer)
        {
            // A null Id marks an unsaved customer; any other Id value is passed to Update.
            if (customer.Id == null)
            {
                customerRepository.Insert(customer);
            }
            else
            {
                customerRepository.Update(customer);
            }
        }

        public IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer)
        {
            return customerRepository.GetDiscounts(customer);
        }

        public IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer, Product product)
        {
            // Filters discounts to one product by passing both Ids, so customer and product must
            // both be non-null.
            return customerRepository.GetDiscounts(customer.Id, product.Id);
        }

        public IEnumerable<Customer> GetCustomers()
        {
            return customerRepository.All();
        }

        public void Delete(Customer customer)
        {
            // Convert.ToInt32 runs only after the null check. An Id equal to 1 in any convertible
            // form, for example long 1 or the string "1", is rejected. A non-numeric Id makes
            // Convert throw before anything is deleted.
            if (customer.Id != null && Convert.ToInt32(customer.Id) == 1)
            {
                throw new Exception("Default customer cannot be deleted.");
            }

            customerRepository.Delete(customer.Id);
        }

        public Customer GetCustomer(object id)
        {
            return customerRepository.GetById(id);
        }

        public IEnumerable<Country> GetCountries()
        {
            return countryRepository.All();
        }

        public void SaveCountry(Country country)
        {
            if (country.Id == null)
            {
                countryRepository.Insert(country);
            }
            else
            {
                countryRepository.Update(country);
            }
        }

        public void DeleteCountry(Country country)
        {
            countryRepository.Delete(country.Id);
        }

        public Country GetCountry(object id)
        {
            return countryRepository.GetById(id);
        }

        public Customer GetDefaultCustomer()
        {
            // Id 1 is the same row that Delete protects and that the database reset keeps.
            return customerRepository.GetById(1);
        }

        public IEnumerable<string> GetLoyaltyCards(object id)
        {
            return customerRepository.GetLoyaltyCards(id);
        }

        public Customer FindbyLoyaltyCard(string loyaltyCardNumber)
        {
            return customerRepository.FindByLoyaltyCard(loyaltyCardNumber);
        }

        public IEnumerable<Customer> GetEnabledCustomers(bool suppliers, bool customers)
        {
            return customerRepository.GetEnabledCustomers(suppliers, customers);
        }

        public bool HasCustomers()
        {
            return customerRepository.HasCustomers();
        }

        public Customer FindSimilar(Customer customer)
        {
            return customerRepository.FindSimilar(customer);
        }

        public void Import(IEnumerable<Customer> customers)
        {
            customerRepository.Import(customers);
        }
    }
}

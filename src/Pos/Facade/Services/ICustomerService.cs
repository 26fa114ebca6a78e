/*
 * Customer operations: saving, deleting and finding customers by id, by loyalty card or by
 * likeness to another customer; listing enabled suppliers and customers; the default customer;
 * discounts per customer or per customer and product; loyalty cards; countries; and bulk import.
 */
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface ICustomerService
    {
        void Save(Customer customer);
        IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer);
        IEnumerable<CustomerDiscount> GetCustomerDiscounts(Customer customer, Product product);
        IEnumerable<Customer> GetCustomers();
        void Delete(Customer customer);
        Customer GetCustomer(object id);
        IEnumerable<Country> GetCountries();
        void SaveCountry(Country country);
        void DeleteCountry(Country country);
        Country GetCountry(object id);
        Customer GetDefaultCustomer();
        IEnumerable<string> GetLoyaltyCards(object id);
        Customer FindbyLoyaltyCard(string loyaltyCardNumber);
        IEnumerable<Customer> GetEnabledCustomers(bool suppliers, bool customers);
        bool HasCustomers();
        Customer FindSimilar(Customer customer);
        void Import(IEnumerable<Customer> customers);
    }
}

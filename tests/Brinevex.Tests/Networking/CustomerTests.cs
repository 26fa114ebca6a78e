/*
 * Covers the customer, country and company services after SqlServerDatabase.Connect. The customer
 * facts save, read, search, import and delete customers together with their discounts and loyalty
 * cards. The company fact checks the single company row and how its country is matched. A customer
 * named "Customer" is already stored, so the first saved customer gets Id 2 and that name appears
 * in every customer list.
 */
using System;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class CustomerTests
    {
        [Fact]
        public void Customers_AreSavedWithDiscountsAndLoyaltyCards_FoundAndDeleted()
        {
            SqlServerDatabase.Connect();
            var service = new CustomerService();
            var products = new ProductService();
            var tea = new Product { Name = "Tea", Price = 2m };
            products.Save(tea);
            var drinks = new ProductGroup { Name = "Drinks" };
            products.Save(drinks);
            var country = new Country { Name = "Norway", Code = "NO" };
            service.SaveCountry(country);
            Assert.False(service.HasCustomers());

            // The third discount targets ProductGroup without an Item, and it reads back under the
            // name "Products".
            var customer = new Customer
            {
                Name = "Acme", TaxNumber = "123", Email = "a@acme.test", Country = country, IsEnabled = true, IsSupplier = true, DueDatePeriod = 14,
                Discounts = new[]
                {
                    new CustomerDiscount { DiscountType = DiscountTarget.Product, Value = 5m, Item = tea },
                    new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 10m, Item = drinks },
                    new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 2m }
                },
                LoyaltyCards = new[] { "C-1", "C-2" }
            };
            service.Save(customer);

            Assert.Equal(2, customer.Id);
            var stored = service.GetCustomer(customer.Id);
            Assert.Equal("Norway", stored.Country.Name);
            Assert.Equal(14, stored.DueDatePeriod);
            Assert.True(stored.IsSupplier);
            Assert.NotNull(stored.DateCreated);
            // Values are formatted with "0", so 5m gives "5". Sorting keeps the check independent
            // of the order the service returns.
            Assert.Equal(new[] { "Drinks:10", "Products:2", "Tea:5" },
                service.GetCustomerDiscounts(customer).Select(x => x.Item.Name + ":" + x.Value.ToString("0")).OrderBy(x => x));
            // With a product given, only the Tea discount comes back and the Drinks group discount
            // does not.
            Assert.Equal("Tea", Assert.Single(service.GetCustomerDiscounts(customer, tea)).Item.Name);
            Assert.Equal(new[] { "C-1", "C-2" }, service.GetLoyaltyCards(customer.Id).OrderBy(x => x));
            // "c-2" finds the card stored as "C-2", so the lookup ignores case.
            Assert.Equal(customer.Id, service.FindbyLoyaltyCard("c-2").Id);
            Assert.Null(service.FindbyLoyaltyCard("C-3"));
            Assert.True(service.HasCustomers());
            Assert.Equal("Acme", Assert.Single(service.GetEnabledCustomers(true, false)).Name);
            Assert.Empty(service.GetEnabledCustomers(false, false));
            // A probe with a different name but the same tax number finds Acme. A probe with
            // Acme's own Id and name, and a blank Email, finds nothing, so a record is not
            // reported as similar to itself.
            Assert.Equal(customer.Id, service.FindSimilar(new Customer { Name = "Other", TaxNumber = "123" }).Id);
            Assert.Null(service.FindSimilar(new Customer { Id = customer.Id, Name = "Acme", Email = " " }));

            stored.Name = "Acme Ltd";
            // Null Discounts clears the stored discounts, and the new LoyaltyCards array replaces
            // both old cards.
            stored.Discounts = null;
            stored.LoyaltyCards = new[] { "C-9" };
            service.Save(stored);
            Assert.Equal("Acme Ltd", service.GetCustomer(customer.Id).Name);
            Assert.Empty(service.GetCustomerDiscounts(stored));
            Assert.Equal("C-9", Assert.Single(service.GetLoyaltyCards(customer.Id)));
            Assert.Equal(new[] { "Acme Ltd", "Customer" }, service.GetCustomers().Select(x => x.Name));

            // Deleting the default customer throws a plain Exception, and Assert.Throws needs
            // exactly that type.
            Assert.Throws<Exception>(() => service.Delete(service.GetDefaultCustomer()));
            service.Delete(stored);
            Assert.Null(service.GetCustomer(customer.Id));
        }

        [Fact]
        public void Import_UpdatesByCodeThenName_AndInsertsTheRest()
        {
            SqlServerDatabase.Connect();
            var service = new CustomerService();
            service.Save(new Customer { Code = "K1", Name = "First", IsSupplier = true, DueDatePeriod = 30 });
            service.Save(new Customer { Name = "Second" });

            // K1 is matched by code and Second by name, and K3 is inserted. Fields missing from an
            // imported row keep their stored values, so First renamed stays a supplier with 30
            // days.
            service.Import(new[]
            {
                new Customer { Code = "K1", Name = "First renamed", IsEnabled = true },
                new Customer { Name = "Second", City = "Oslo" },
                new Customer { Code = "K3", Name = "Third", IsCustomer = true }
            });

            var all = service.GetCustomers().ToDictionary(x => x.Name);
            Assert.Equal(new[] { "Customer", "First renamed", "Second", "Third" }, all.Keys.OrderBy(x => x));
            Assert.True(all["First renamed"].IsEnabled);
            Assert.True(all["First renamed"].IsSupplier);
            Assert.Equal(30, all["First renamed"].DueDatePeriod);
            Assert.Equal("Oslo", all["Second"].City);
            Assert.Equal("K3", all["Third"].Code);
        }

        [Fact]
        public void Countries_AreSavedReadAndDeleted()
        {
            SqlServerDatabase.Connect();
            var service = new CustomerService();
            var sweden = new Country { Name = "Sweden", Code = "SE" };
            service.SaveCountry(sweden);
            service.SaveCountry(new Country { Name = "Austria", Code = "AT" });

            // Saving a country that has an Id updates its code. GetCountries returns Austria
            // before Sweden even though Sweden was saved first.
            sweden.Code = "S";
            service.SaveCountry(sweden);
            Assert.Equal("S", service.GetCountry(sweden.Id).Code);
            Assert.Equal(new[] { "Austria", "Sweden" }, service.GetCountries().Select(x => x.Name));

            service.DeleteCountry(sweden);
            Assert.Null(service.GetCountry(sweden.Id));
        }

        [Fact]
        public void Company_IsSavedAsOneRow_WithItsCountryFoundByCodeOrInserted()
        {
            SqlServerDatabase.Connect();
            var service = new CompanyService();
            var customers = new CustomerService();
            // Before any save, GetCompany returns an object whose Name is null rather than
            // returning null.
            Assert.Null(service.GetCompany().Name);

            var company = new Company
            {
                Name = "Shop", City = "Bergen", Logo = new byte[] { 1, 2, 3 },
                Country = new Country { Name = "Norway", Code = "NO" },
                BankAccount = new BankAccount { Number = "1234", BankDetails = "Bank" }
            };
            // The company is stored with Id 1, along with its logo, bank account and a newly
            // inserted country.
            service.Save(company);
            var stored = service.GetCompany();
            Assert.Equal(1, stored.Id);
            Assert.Equal("Bergen", stored.City);
            Assert.Equal(new byte[] { 1, 2, 3 }, stored.Logo);
            Assert.Equal("1234", stored.BankAccount.Number);
            Assert.Equal("Norway", stored.Country.Name);

            // Saving again replaces the row, so Logo becomes null because the new company had
            // none. The country is matched by code "NO" to the stored Norway, so no second country
            // is added.
            service.Save(new Company { Name = "Shop 2", Country = new Country { Name = "Norge", Code = "NO" } });
            stored = service.GetCompany();
            Assert.Equal("Shop 2", stored.Name);
            Assert.Null(stored.Logo);
            Assert.Equal(company.Country.Id, stored.Country.Id);
            Assert.Single(customers.GetCountries());

            service.Save(new Company { Name = "Shop 3" });
            Assert.Null(service.GetCompany().Name);
        }
    }
}

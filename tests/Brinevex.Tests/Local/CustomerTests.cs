/*
 * Tests CustomerService, each against a fresh database file. One test saves a customer with a
 * country, discounts and loyalty cards, reads it back, updates it and deletes it. Another checks
 * the enabled customer and supplier filters, similarity lookup and import, and a third covers
 * countries. Each test gets a new file from TestEnvironment, so nothing is shared between tests.
 * Within a test the calls run in order, and later asserts depend on the rows earlier saves left
 * behind.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Services;
using System;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class CustomerTests
    {
        [Fact]
        public void CustomersAreSavedWithDiscountsAndCardsReadBackAndDeleted()
        {
            var file = TestEnvironment.NewDatabaseFile();
            var drinks = new ProductGroup { Name = "Drinks" };
            var cola = new Product { Name = "Cola" };

            // Products are written through a separate ProductService on the same file, which is
            // disposed before CustomerService opens it. The discounts below can then refer to a
            // stored product and group.
            using (var products = new ProductService(file))
            {
                products.Save(drinks);
                products.Save(cola);
            }

            using (var service = new CustomerService(file))
            {
                // The country is saved first so the customer can refer to its id.
                var country = new Country { Name = "Slovenia", Code = "SI" };
                service.SaveCountry(country);
                var customer = new Customer
                {
                    Name = "Acme",
                    Country = country,
                    IsEnabled = true,
                    IsCustomer = true,
                    DueDatePeriod = 15,
                    LoyaltyCards = new[] { "L-1", "L-2" },
                    Discounts = new[]
                    {
                        new CustomerDiscount { DiscountType = DiscountTarget.Product, Value = 5, Item = cola },
                        new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 3, Item = drinks },
                        new CustomerDiscount { DiscountType = DiscountTarget.ProductGroup, Value = 2 }
                    }
                };
                // The third discount has no Item; the next asserts show how such a discount reads
                // back.
                service.Save(customer);

                var read = service.GetCustomer(customer.Id);
                Assert.Equal(new object[] { "Acme", "Slovenia", 15 }, new object[] { read.Name, read.Country.Name, read.DueDatePeriod });
                Assert.NotNull(read.DateCreated);
                // On a first save the created and updated stamps are expected to be equal.
                Assert.Equal(read.DateCreated, read.DateUpdated);
                // The group discount saved without an Item comes back first, with an item named
                // Products. Format "0" drops the decimals, so a value of 5 prints as "5".
                Assert.Equal(new[] { "Products:2", "Drinks:3", "Cola:5" }, service.GetCustomerDiscounts(customer).Select(x => x.Item.Name + ":" + x.Value.ToString("0")));
                // For one product, only the discount on that product; the group Drinks has the same id as Cola.
                Assert.Equal("Cola", Assert.Single(service.GetCustomerDiscounts(customer, cola)).Item.Name);
                Assert.Equal(new[] { "L-1", "L-2" }, service.GetLoyaltyCards(customer.Id));
                // A card number resolves to its owner; an unknown card gives null.
                Assert.Equal(customer.Id, service.FindbyLoyaltyCard("L-2").Id);
                Assert.Null(service.FindbyLoyaltyCard("L-9"));
                Assert.True(service.HasCustomers());

                // An update replaces discounts and cards.
                customer.Name = "Acme Ltd";
                // Saving with Discounts set to null clears the stored discounts. The new card list
                // replaces L-1 and L-2 instead of being added to them.
                customer.Discounts = null;
                customer.LoyaltyCards = new[] { "L-3" };
                service.Save(customer);
                Assert.Empty(service.GetCustomerDiscounts(customer));
                Assert.Equal(new[] { "L-3" }, service.GetLoyaltyCards(customer.Id));
                // An entry named Customer that this test never saved is also returned. Results are
                // in name order, as in the import test.
                Assert.Equal(new[] { "Acme Ltd", "Customer" }, service.GetCustomers().Select(x => x.Name));

                service.Delete(customer);
                Assert.Null(service.GetCustomer(customer.Id));
                // HasCustomers is false here, yet GetDefaultCustomer still returns a customer
                // below, so that customer is not counted.
                Assert.False(service.HasCustomers());

                var defaultCustomer = service.GetDefaultCustomer();
                // Deleting the default customer throws a plain Exception with this message, and
                // the customer stays in place.
                var error = Assert.Throws<Exception>(() => service.Delete(defaultCustomer));
                Assert.Equal("Default customer cannot be deleted.", error.Message);
                Assert.NotNull(service.GetDefaultCustomer());
            }
        }

        [Fact]
        public void EnabledCustomersSimilarCustomersAndImport()
        {
            using (var service = new CustomerService(TestEnvironment.NewDatabaseFile()))
            {
                service.Save(new Customer { Name = "Buyer", IsEnabled = true, IsCustomer = true });
                service.Save(new Customer { Name = "Maker", Email = "info@maker.test", IsEnabled = true, IsSupplier = true });
                service.Save(new Customer { Name = "Old", IsEnabled = false, IsCustomer = true, IsSupplier = true });

                // Judged by the results, the first flag selects suppliers and the second selects
                // customers. Old is disabled and never appears, and the unsaved Customer entry
                // counts as a customer, so both flags give 3.
                Assert.Equal(new[] { "Buyer", "Customer" }, service.GetEnabledCustomers(false, true).Select(x => x.Name));
                Assert.Equal(new[] { "Maker" }, service.GetEnabledCustomers(true, false).Select(x => x.Name));
                Assert.Equal(3, service.GetEnabledCustomers(true, true).Count());
                Assert.Empty(service.GetEnabledCustomers(false, false));

                // Names match regardless of case, and so do emails when the names differ. The last
                // call shows that a candidate carrying the matched customer's own Id is not
                // reported as similar to itself.
                var buyer = service.FindSimilar(new Customer { Name = "buyer" });
                Assert.Equal("Buyer", buyer.Name);
                Assert.Equal("Maker", service.FindSimilar(new Customer { Name = "Other", Email = "INFO@maker.test" }).Name);
                Assert.Null(service.FindSimilar(new Customer { Id = buyer.Id, Name = "Buyer" }));

                // Matched by code, then by name; otherwise inserted.
                service.Import(new[]
                {
                    new Customer { Name = "Buyer", City = "Ljubljana", IsEnabled = true, IsCustomer = true },
                    new Customer { Name = "Newco", Code = "N1", IsEnabled = true }
                });
                // The first import has no code for Buyer, so it matches the existing Buyer by name
                // and sets its City. This second import has code N1, so it renames Newco instead
                // of inserting another row.
                service.Import(new[] { new Customer { Name = "Newco Ltd", Code = "N1", IsEnabled = true } });

                Assert.Equal("Ljubljana", service.GetCustomer(buyer.Id).City);
                // There are five names and no plain Newco, so no duplicate was inserted.
                Assert.Equal(new[] { "Buyer", "Customer", "Maker", "Newco Ltd", "Old" }, service.GetCustomers().Select(x => x.Name));
            }
        }

        [Fact]
        public void CountriesAreSavedReadAndDeleted()
        {
            using (var service = new CustomerService(TestEnvironment.NewDatabaseFile()))
            {
                var slovenia = new Country { Name = "Slovenia", Code = "SI" };
                service.SaveCountry(slovenia);
                service.SaveCountry(new Country { Name = "Austria", Code = "AT" });
                slovenia.Name = "Slovenija";
                // Saving again updates the same row, because slovenia already holds the Id from
                // the first save.
                service.SaveCountry(slovenia);

                var read = service.GetCountry(slovenia.Id);
                Assert.Equal(new object[] { slovenia.Id, "Slovenija", "SI" }, new object[] { read.Id, read.Name, read.Code });
                // Countries come back in name order, Austria before Slovenija.
                Assert.Equal(new[] { "Austria", "Slovenija" }, service.GetCountries().Select(x => x.Name));

                service.DeleteCountry(slovenia);
                Assert.Null(service.GetCountry(slovenia.Id));
            }
        }
    }
}

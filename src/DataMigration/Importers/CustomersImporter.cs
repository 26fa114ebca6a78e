/*
 * Copies the source customers into the target after validating all of them, and records each
 * source id against its target id in context.Customers. A customer that FindSimilar finds in the
 * target is only mapped. A new customer gets its loyalty cards and discounts from the source, has
 * its discount items remapped through the product and product group maps that earlier steps
 * filled, and has its country matched by code or created; then it is saved. Any validation failure
 * throws before anything is written to the target.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.Customers)]
    public class CustomersImporter : IDataImporter
    {
        private static CustomerValidator validator = new CustomerValidator();

        public string DisplayMessage => "Importing customers...";

        public void Import(in ImportContext context)
        {
            // The default customer (Id 1) is in both databases; it is mapped, not copied.
            var defaultCustomer = context.Source.CustomerService.GetDefaultCustomer();
            // The default customer is left out of validation and copying; it is mapped by id
            // further down.
            List<Customer> customers = context.Source.CustomerService.GetCustomers().Where(x => !x.Id.Equals(defaultCustomer.Id)).ToList();

            StringBuilder errors = new StringBuilder();

            // All failures are collected first, so the single exception lists every invalid
            // customer by name.
            foreach (var result in validator.Validate(customers))
            {
                errors.AppendLine($"Customer \"{(result.Data as Customer).Name}\": {result.Message}");
            }
            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            // This mapping lets later steps, such as the documents step, resolve references to the
            // default customer.
            context.Customers.Add(defaultCustomer.Id, context.Target.CustomerService.GetDefaultCustomer().Id);

            // Kept as a list so that a country created in this loop is found by later customers
            // with the same code.
            var targetCountries = context.Target.CustomerService.GetCountries().ToList();

            foreach (var customer in customers)
            {
                // The source id is kept because customer.Id is cleared below; it becomes the key
                // in context.Customers.
                var id = customer.Id;
                customer.LoyaltyCards = context.Source.CustomerService.GetLoyaltyCards(id).ToList();
                customer.Discounts = context.Source.CustomerService.GetCustomerDiscounts(customer).ToList();
                // Without an id FindSimilar compares the customer with every target customer, and
                // the save inserts a new row.
                customer.Id = null;

                var existing = context.Target.CustomerService.FindSimilar(customer);

                if (existing == null)
                {
                    // Add new
                    // Item id 0, a discount on all products, stays as it is.
                    foreach (var discount in customer.Discounts.Where(x => Convert.ToInt64(x.ItemId) != 0))
                    {
                        // Product discounts look up context.Products and all other discounts
                        // context.ProductGroups; an id missing from the map throws
                        // KeyNotFoundException, which Run reports as a failed migration.
                        discount.Item.Id = discount.DiscountType == DiscountTarget.Product
                            ? context.Products[discount.Item.Id]
                            : context.ProductGroups[discount.Item.Id];
                    }

                    if (customer.Country != null)
                    {
                        // Codes match ignoring case, so "de" matches "DE".
                        var country = targetCountries.FirstOrDefault(x => String.Equals(x.Code, customer.Country.Code, StringComparison.OrdinalIgnoreCase));

                        if (country == null)
                        {
                            // The source id is dropped before SaveCountry, and the saved country
                            // is added to the list for later customers.
                            customer.Country.Id = null;
                            context.Target.CustomerService.SaveCountry(customer.Country);
                            targetCountries.Add(customer.Country);
                        }
                        else
                        {
                            customer.Country = country;
                        }
                    }

                    context.Target.CustomerService.Save(customer);

                    // Maps the source id to the id that customer holds after Save.
                    context.Customers.Add(id, customer.Id);
                }
                else
                {
                    // An existing match is not updated; only its id is mapped.
                    context.Customers.Add(id, existing.Id);
                }
            }
        }
    }
}

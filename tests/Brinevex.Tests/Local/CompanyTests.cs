/*
 * Saves the single company row through CompanyService and reads it back. It covers the empty first
 * read, a full save with country, bank account and logo, matching a country by its code when it
 * has no id, and a save without a country. It then opens CustomerService on the same file to show
 * that the country table holds one row.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Services;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class CompanyTests
    {
        [Fact]
        public void CompanyIsSavedAndReadBackWithAndWithoutCountry()
        {
            var file = TestEnvironment.NewDatabaseFile();

            using (var service = new CompanyService(file))
            {
                // A new file returns a company object with empty fields, not null.
                Assert.Null(service.GetCompany().Name);

                service.Save(new Company
                {
                    Name = "Shop",
                    City = "Ljubljana",
                    TaxNumber = "SI123",
                    Logo = new byte[] { 1, 2, 3 },
                    Country = new Country { Name = "Slovenia", Code = "SI" },
                    BankAccount = new BankAccount { Number = "SI56 0000", BankDetails = "Bank" }
                });

                var read = service.GetCompany();
                Assert.Equal(new object[] { "Shop", "Ljubljana", "SI123", "Slovenia", "SI", "SI56 0000", "Bank" },
                    new object[] { read.Name, read.City, read.TaxNumber, read.Country.Name, read.Country.Code, read.BankAccount.Number, read.BankAccount.BankDetails });
                Assert.Equal(new byte[] { 1, 2, 3 }, read.Logo);

                // A country without an id is found by its code.
                service.Save(new Company { Name = "Shop 2", Country = new Country { Name = "Slovenija", Code = "si" } });
                Assert.Equal("Shop 2", service.GetCompany().Name);
                // The lower-case code "si" found the country saved as "SI", so no second country
                // was made.
                Assert.Equal(read.Country.Id, service.GetCompany().Country.Id);

                // Without a country the company is saved; the read joins the country, so it comes back empty.
                service.Save(new Company { Name = "No country" });
                Assert.Null(service.GetCompany().Name);
            }

            using (var customers = new CustomerService(file))
            {
                // Only one country exists, and its name is still "Slovenia": the later save under
                // "Slovenija" neither added a row nor renamed this one.
                Assert.Equal("Slovenia", customers.GetCountries().Single().Name);
            }
        }
    }
}

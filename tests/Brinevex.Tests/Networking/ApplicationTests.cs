/*
 * Checks the SQL Server application service: named properties with defaults, the application id,
 * onboarding status and account email kept as properties, database backups, and resets. Each test
 * calls SqlServerDatabase.Connect before building its services on that database.
 */
using System;
using System.IO;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class ApplicationTests
    {
        [Fact]
        public void Properties_ApplicationId_OnboardingStatus_AndAccountEmail()
        {
            SqlServerDatabase.Connect();
            var service = new ApplicationService();

            // A missing property reads null, while the overload with a default returns a property
            // holding that default.
            Assert.Null(service.GetProperty("Printer"));
            Assert.Equal("none", service.GetProperty("Printer", "none").Value);
            Assert.True(service.AddProperty(new ApplicationProperty("Printer", "A")));
            // Names ignore case: adding printer overwrites Printer, and both adds return true.
            Assert.True(service.AddProperty(new ApplicationProperty("printer", "B")));
            Assert.Equal("B", service.GetProperty("Printer").Value);

            Assert.Null(service.GetAccountEmail());
            service.AddProperty(new ApplicationProperty("Application.User.Email", "owner@example.com"));
            Assert.Equal("owner@example.com", service.GetAccountEmail());

            Assert.Equal(OnboardingStatus.None, service.GetOnboardingStatus());
            // The stored text 2 reads as Completed.
            service.AddProperty(new ApplicationProperty("Application.OnboardingStatus", "2"));
            Assert.Equal(OnboardingStatus.Completed, service.GetOnboardingStatus());

            // The id is created once and stored under Application.Id, so a second service reads
            // the same value.
            var id = service.GetApplicationId();
            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, new ApplicationService().GetApplicationId());
            Assert.Equal(id.ToString(), service.GetProperty("Application.Id").Value);
        }

        [Fact]
        public void BackupDatabase_ToTheDefaultFolder_AndToAGivenPath()
        {
            SqlServerDatabase.Connect();
            var service = new ApplicationService();
            Assert.Equal(".bak", service.BackupFileExtension);
            // Backup names have second precision: a backup of another test in the same second would take the name.
            var folder = Path.Combine(ApplicationData.GetLocalApplicationDataDirectory(), "Data", "Backup", "MSSQL");
            // The default backup folder is removed first, so the file found afterwards comes from
            // this run.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            var result = service.BackupDatabase();
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(folder, Path.GetDirectoryName(result.Path));
            Assert.True(File.Exists(result.Path));

            // The backup goes under the test root, with a random name and the service's extension.
            var path = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + service.BackupFileExtension);
            result = service.BackupDatabase(path);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(path, result.Path);
            Assert.True(new FileInfo(path).Length > 0);
        }

        [Fact]
        public void ResetDatabase_KeepsOrClearsProductsAndCustomers()
        {
            SqlServerDatabase.Connect();
            var application = new ApplicationService();
            var products = new ProductService();
            var customers = new CustomerService();
            var cashRegisters = new CashRegisterService();

            products.Save(new Product { Name = "Tea", Price = 2m, IsEnabled = true });
            customers.Save(new Customer { Name = "Acme", IsEnabled = true, IsCustomer = true });
            cashRegisters.InsertStartingCash(new StartingCashRecord { User = new User { Id = 1 }, CashRegister = cashRegisters.Current, Amount = 50m, DateCreated = DateTime.Now });

            // With both flags false, the reset clears starting cash but keeps products and
            // customers.
            application.ResetDatabase(false, false);
            Assert.False(cashRegisters.StartingCashExists());
            Assert.True(products.HasProducts());
            Assert.True(customers.HasCustomers());

            // With both flags true, products and customers are cleared too, but a default customer
            // remains.
            application.ResetDatabase(true, true);
            Assert.False(products.HasProducts());
            Assert.False(customers.HasCustomers());
            Assert.NotNull(customers.GetDefaultCustomer());

            var product = new Product { Name = "Coffee", Price = 3m };
            products.Save(product);
            // Ids restart after the reset: the next product gets 1, and the next customer gets 2
            // beside the default, which is listed as Customer.
            Assert.Equal(1, product.Id);
            var customer = new Customer { Name = "Beta" };
            customers.Save(customer);
            Assert.Equal(2, customer.Id);
            Assert.Equal(new[] { "Beta", "Customer" }, customers.GetCustomers().Select(x => x.Name));
        }
    }
}

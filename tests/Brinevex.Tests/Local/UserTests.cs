/*
 * Checks the local user service on a fresh database file: saving, password authentication, lookup,
 * deletion, and access checks against named security levels. Both tests rely on the file already
 * holding Admin as user 1. The second test shows that Admin's level passes a key set above the
 * maximum level.
 */
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Services;
using System;
using System.Linq;
using Xunit;

namespace Brinevex.Tests.Local
{
    public class UserTests
    {
        [Fact]
        public void UsersAreSavedAuthenticatedAndDeleted()
        {
            using (var shop = new Shop())
            using (var service = new UserService(shop.File))
            {
                // A new file already holds user 1, named Admin.
                Assert.Equal("Admin", service.GetUserById(1L).FirstName);

                var ana = new User { FirstName = "Ana", LastName = "Novak", AccessLevel = 2, IsEnabled = true, Email = "ana@shop.test", Password = "1234" };
                service.Save(ana);
                // Authentication works from the password alone when no name is given. A wrong
                // password yields null, not an exception.
                Assert.Equal(ana.Id, service.Authenticate(null, "1234").Id);
                Assert.Null(service.Authenticate("Ana", "4321"));
                // Email lookup ignores case.
                Assert.Equal("Novak", service.GetUserByEmail("ANA@shop.test").LastName);
                // Saving Bob with Ana's password 1234 throws InvalidPasswordException.
                Assert.Throws<InvalidPasswordException>(() => service.Save(new User { FirstName = "Bob", AccessLevel = 1, IsEnabled = true, Password = "1234" }));

                // An update without a password keeps the old one.
                ana.Password = null;
                ana.AccessLevel = 3;
                service.Save(ana);
                Assert.Equal(3, service.Authenticate(null, "1234").AccessLevel);
                // A disabled user no longer authenticates but still appears in the user list.
                ana.IsEnabled = false;
                service.Save(ana);
                Assert.Null(service.Authenticate(null, "1234"));
                Assert.Equal(new[] { "Admin", "Ana" }, service.GetUsers().Select(x => x.FirstName));
                // The maximum access level reads 9, above Ana's 3.
                Assert.Equal(9, service.GetMaxAccessLevel());

                var bob = new User { FirstName = "Bob", AccessLevel = 1, IsEnabled = true, Password = "5678" };
                service.Save(bob);
                // The sale recorded under Bob ties him to a document, so deleting him throws. Ana
                // has no documents and is removed.
                var sale = shop.Document(2, DateTime.Now, shop.Cash, shop.Item(shop.Bread, 1));
                sale.User = bob;
                shop.Documents.InsertDocument(sale);

                Assert.Throws<DataViolationException>(() => service.Delete(bob));
                service.Delete(ana);
                Assert.Null(service.GetUserById(ana.Id));
                Assert.NotNull(service.GetUserById(bob.Id));
            }
        }

        [Fact]
        public void SecurityLevelsDecideAuthorization()
        {
            using (var service = new UserService(TestEnvironment.NewDatabaseFile()))
            {
                // Setting the same key twice replaces its level: 5 and then 4 leave one
                // Test.Refund at 4.
                service.SetSecurityLevel(new SecurityKey { Name = "Test.Refund", Level = 5 });
                service.SetSecurityLevel(new SecurityKey { Name = "Test.Refund", Level = 4 });
                service.SetSecurityLevel(new SecurityKey { Name = "Test.Settings", Level = 12 });

                Assert.Equal(new[] { "Test.Refund:4", "Test.Settings:12" }, service.GetSecurityKeys().Select(x => x.Name + ":" + x.Level).OrderBy(x => x));
                Assert.Equal(4, service.GetSecurityLevel("Test.Refund"));
                // A key that was never set reads level 0.
                Assert.Equal(0, service.GetSecurityLevel("Test.Unknown"));

                var cashier = new User { FirstName = "Cashier", AccessLevel = 3, IsEnabled = true, Password = "c" };
                service.Save(cashier);
                // A null user is refused. The cashier at level 3 is below Refund's 4 but passes
                // the unknown key at 0.
                Assert.False(service.IsAuthorized(null, "Test.Refund"));
                Assert.False(service.IsAuthorized(cashier, "Test.Refund"));
                Assert.True(service.IsAuthorized(cashier, "Test.Unknown"));
                // The level is read from the object that is passed in, without saving: raising it
                // to 4 in memory is enough to pass.
                cashier.AccessLevel = 4;
                Assert.True(service.IsAuthorized(cashier, "Test.Refund"));
                // The highest access level passes every key.
                Assert.True(service.IsAuthorized(service.GetUserById(1L), "Test.Settings"));
                // Settings at 12 still refuses the cashier at 4.
                Assert.False(service.IsAuthorized(cashier, "Test.Settings"));
            }
        }
    }
}

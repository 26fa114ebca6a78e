/*
 * Checks the user service on a fresh database from SqlServerDatabase.Connect, whose seed rows hold
 * one Admin user with Id 1. The tests cover saving, login by password, deletion and authorization
 * by security level.
 */
using System;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class UserTests
    {
        [Fact]
        public void Users_AreSavedAuthenticatedByPasswordAndDeleted()
        {
            SqlServerDatabase.Connect();
            var service = new UserService();
            Assert.Equal("Admin", Assert.Single(service.GetUsers()).FirstName);
            Assert.Equal(9, service.GetMaxAccessLevel());

            var user = new User { FirstName = "Ann", LastName = "Lee", AccessLevel = 2, IsEnabled = true, Email = "ann@shop.test", Password = "1111" };
            service.Save(user);
            Assert.Equal(2, user.Id);
            // The user name passed to Authenticate is not used: the password alone finds Ann, and
            // a wrong password gives null.
            Assert.Equal(user.Id, service.Authenticate("anyone", "1111").Id);
            Assert.Null(service.Authenticate("Ann", "2222"));
            // The email lookup ignores case.
            Assert.Equal("Lee", service.GetUserByEmail("ANN@shop.test").LastName);

            // A second user with Ann's password is refused and is not saved.
            Assert.Throws<InvalidPasswordException>(() => service.Save(new User { FirstName = "Bob", AccessLevel = 1, IsEnabled = true, Password = "1111" }));
            Assert.Equal(2, service.GetUsers().Count());

            user.LastName = "Smith";
            // A null password keeps the stored one, so 1111 still logs in after this save.
            user.Password = null;
            service.Save(user);
            Assert.Equal("Smith", service.GetUserById(user.Id).LastName);
            Assert.Equal(user.Id, service.Authenticate(null, "1111").Id);

            user.IsEnabled = false;
            service.Save(user);
            // Authenticate gives null for a disabled user, even with the right password.
            Assert.Null(service.Authenticate(null, "1111"));

            service.Delete(user);
            Assert.Null(service.GetUserById(user.Id));
        }

        [Fact]
        public void Delete_OfAUserStillReferenced_IsRefused()
        {
            SqlServerDatabase.Connect();
            var cashRegisters = new CashRegisterService();
            // This starting-cash record refers to user 1, which blocks deleting that user.
            cashRegisters.InsertStartingCash(new StartingCashRecord { User = new User { Id = 1 }, CashRegister = cashRegisters.Current, Amount = 10m, DateCreated = DateTime.Now });

            Assert.Throws<DataViolationException>(() => new UserService().Delete(new User { Id = 1 }));
        }

        [Fact]
        public void SecurityLevels_DecideAuthorization()
        {
            SqlServerDatabase.Connect();
            var service = new UserService();
            var admin = service.GetUserById(1);
            var clerk = new User { Id = 5, AccessLevel = 2 };

            service.SetSecurityLevel(new SecurityKey { Name = "Refund", Level = 3 });
            // Saving Refund a second time replaces its level with 4 and leaves a single Refund
            // key.
            service.SetSecurityLevel(new SecurityKey { Name = "Refund", Level = 4 });
            service.SetSecurityLevel(new SecurityKey { Name = "Discount", Level = 2 });

            Assert.Equal(4, service.GetSecurityLevel("Refund"));
            // A name with no key has level 0, so any user passes it, but a null user passes
            // nothing.
            Assert.Equal(0, service.GetSecurityLevel("Unknown"));
            Assert.Equal(4, service.GetSecurityKeys().Single(x => x.Name == "Refund").Level);
            Assert.False(service.IsAuthorized(null, "Discount"));
            Assert.True(service.IsAuthorized(clerk, "Unknown"));
            // The clerk's level 2 meets Discount's 2 but not Refund's 4, while the seed admin
            // meets 4.
            Assert.True(service.IsAuthorized(clerk, "Discount"));
            Assert.False(service.IsAuthorized(clerk, "Refund"));
            Assert.True(service.IsAuthorized(admin, "Refund"));
        }
    }
}

/*
 * Checks that ConnectionService.Connect succeeds and sets the current cash register from the
 * configuration given by SqlServerDatabase.Configure. It also checks that Connect returns false
 * when no register is configured or the configured register Id is not stored.
 */
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class ConnectionTests
    {
        [Fact]
        public void Connect_WithGoodConfiguration_SetsTheCurrentCashRegister()
        {
            var config = SqlServerDatabase.Configure();
            var cashRegisters = BrinevexContainer.Resolve<ICashRegisterService>();
            // Current is cleared first, so the later assertions can only pass if Connect sets it.
            cashRegisters.Current = null;
            config.CashRegister = new CashRegister { Id = 1 };

            Assert.True(new ConnectionService().Connect());

            Assert.Equal(1, cashRegisters.Current.Id);
            Assert.Equal("Cash register 1", cashRegisters.Current.Name);
            // The connection string must name the configured database.
            Assert.Contains("Initial Catalog=" + config.Database, new ApplicationService().GetConnectionString());
        }

        [Fact]
        public void Connect_IsFalse_WhenConfigurationIsIncompleteOrTheCashRegisterIsMissing()
        {
            var config = SqlServerDatabase.Configure();
            config.CashRegister = null;
            Assert.False(new ConnectionService().Connect());

            config = SqlServerDatabase.Configure();
            config.CashRegister = new CashRegister { Id = 99 };
            Assert.False(new ConnectionService().Connect());
        }
    }
}

using System;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;

namespace Brinevex.Tests.Networking
{
    /// <summary>
    /// Connects the Networking services to a new database on the SQL Server stand-in, the way a host does at start:
    /// configuration, login, the cash register service in the container, then ConnectionService.Connect().
    /// </summary>
    public static class SqlServerDatabase
    {
        /// <summary>Sets the configuration to a new database and cash register 1 of its seed rows.</summary>
        public static Config Configure()
        {
            var config = Configuration<Config>.Instance;
            config.Server = "localhost";
            config.Database = "Brinevex_" + Guid.NewGuid().ToString("N");
            config.CashRegister = new CashRegister { Id = 1 };
            Credentials.UserName = "brinevex";
            Credentials.Password = "brinevex";
            BrinevexContainer.Register<ICashRegisterService>(new CashRegisterService());
            return config;
        }

        /// <summary>Configures a new database and connects to it; throws when the connection fails.</summary>
        public static void Connect()
        {
            Configure();
            if (!new ConnectionService().Connect())
            {
                throw new InvalidOperationException("Connecting to " + Configuration<Config>.Instance.Database + " failed.");
            }
        }
    }
}

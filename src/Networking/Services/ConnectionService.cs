/*
 * Opens the configured database connection and binds the current cash register. Connect returns
 * false when no connection is configured, when the configured register Id is not found, or when
 * connecting or the lookup throws; a thrown exception is logged. Otherwise it sets Current on the
 * resolved cash register service and returns true.
 */
using Brinevex.Common.Logging;
using Brinevex.Modularity.Infrastructure;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using System;

namespace Brinevex.Networking.Services
{
    public class ConnectionService : IConnectionService
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger<ConnectionService>();

        public bool Connect()
        {
            using (var connector = new Brinevex.Data.Connector())
            {
                if(Configuration<Config>.Instance.IsConnectionSet)
                {

                    try
                    {
                        connector.Connect(Configuration<Config>.Instance.Server, Configuration<Config>.Instance.Database,
                        Credentials.UserName, Credentials.Password, Configuration<Config>.Instance.Timeout);

                        // If no ICashRegisterService is resolved, the register lookup is skipped
                        // and the connection still counts as a success.
                        var cashRegisterService = BrinevexContainer.Resolve<ICashRegisterService>();
                        if (cashRegisterService != null)
                        {
                            var cashRegister = cashRegisterService.GetCashRegister(Configuration<Config>.Instance.CashRegister.Id);
                            // A configured register Id with no matching row fails the connect, and
                            // Current keeps its previous value.
                            if (cashRegister == null) return false;
                            cashRegisterService.Current = cashRegister;
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        return false;
                    }

                }
                else
                {
                    return false;
                }

            }
        }
    }
}

/*
 * Gives derived services lazy access to the cash register service and its current register. The
 * service is resolved from the container on first use and kept in a static field that every
 * subclass shares.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Modularity.Infrastructure;

namespace Brinevex.Networking.Services
{
    public abstract class CashRegisterAwareService
    {
        private static ICashRegisterService _cashRegisterService;

        protected ICashRegisterService CashRegisterService
        {
            get
            {
                if (_cashRegisterService == null)
                {
                    _cashRegisterService = BrinevexContainer.Resolve<ICashRegisterService>();
                }
                return _cashRegisterService;
            }
        }

        protected CashRegister CurrentCashRegister => CashRegisterService.Current;
    }
}

/*
 * Creates the Networking service set. Each property initializer runs once, when a TargetServices
 * is constructed. Most services come from parameterless constructors, with no file or connection
 * passed in.
 */
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking.Data;
using Brinevex.Networking.Services;
using Brinevex.Pos.Facade.Services;
using Brinevex.Pos.Stock.Networking.Services;

namespace DataMigration
{
    /// <summary>
    /// The Networking services on the connected SQL Server database; the cash register service is
    /// the one registered in the container.
    /// </summary>
    public class TargetServices
    {
        public IProductService ProductService { get; } = new ProductService();

        public ICustomerService CustomerService { get; } = new CustomerService();

        public IDocumentService DocumentService { get; } = new DocumentService();

        public IUserService UserService { get; } = new UserService();

        /// <summary>
        /// Resolved when the object is built, so it is null unless an ICashRegisterService was
        /// registered in BrinevexContainer before construction.
        /// </summary>
        public ICashRegisterService CashRegisterService { get; } = BrinevexContainer.Resolve<ICashRegisterService>();

        public IStockService StockService { get; } = new StockService();

        public DocumentHelperService DocumentHelperService { get; } = new DocumentHelperService();

        /// <summary>
        /// Typed as the repository class itself, not as a service interface.
        /// </summary>
        public ZReportRepository ZReportService { get; } = new ZReportRepository();

        public Brinevex.Pos.Loyalty.Networking.LoyaltyService LoyaltyService { get; } = new Brinevex.Pos.Loyalty.Networking.LoyaltyService();
    }
}

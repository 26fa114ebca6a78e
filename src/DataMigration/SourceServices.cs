/*
 * Builds the Local service set for one database file. The constructor passes the same path to
 * every service, in the order written, so all of them work on that one file. Callers reach the
 * services through the getter-only properties. LoyaltyService is named in full because
 * TargetServices uses a type of the same name from the Networking namespace.
 */
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Services;

namespace DataMigration
{
    /// <summary>
    /// The Local services on the database file being migrated.
    /// </summary>
    public class SourceServices
    {
        public SourceServices(string databaseFile)
        {
            DatabaseFile = databaseFile;
            ProductService = new ProductService(databaseFile);
            CustomerService = new CustomerService(databaseFile);
            DocumentService = new DocumentService(databaseFile);
            UserService = new UserService(databaseFile);
            ReportingService = new ReportingService(databaseFile);
            DocumentHelperService = new DocumentHelperService(databaseFile);
            LoyaltyService = new Brinevex.Pos.Loyalty.Local.LoyaltyService(databaseFile);
        }

        /// <summary>
        /// Holds the path exactly as it was passed in.
        /// </summary>
        public string DatabaseFile { get; }

        public IProductService ProductService { get; }

        public ICustomerService CustomerService { get; }

        public IDocumentService DocumentService { get; }

        public IUserService UserService { get; }

        public IReportingService ReportingService { get; }

        public DocumentHelperService DocumentHelperService { get; }

        public Brinevex.Pos.Loyalty.Local.LoyaltyService LoyaltyService { get; }
    }
}

/*
 * Backs up, verifies and wipes the point-of-sale database through raw SQL. Backup writes a full
 * database backup to a path and then checks the file with RESTORE VERIFYONLY. GetDefaultBackupPath
 * reads the server instance's BackupDirectory registry value through xp_instance_regread.
 * ResetDatabase runs a fixed sequence of DELETE and identity-reseed statements on one connection
 * inside one transaction, optionally including customers and product data. Any failure rolls the
 * whole reset back and rethrows.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data
{
    public class BackupRepository : Repository
    {
        /// <summary>
        /// Template with {0} as the table name. It runs DBCC CHECKIDENT RESEED 0 only when the
        /// table has an identity column whose last_value is not NULL, meaning a value has already
        /// been issued. After reseeding a used table to 0, the next insert gets 1. A table that has
        /// never held a row is left alone, because reseeding it to 0 would make its first identity
        /// 0.
        /// </summary>
        private static string _CHECK_RESEED_PATTERN =
                                                        @"IF EXISTS (SELECT 1 FROM sys.identity_columns WHERE [object_id] = OBJECT_ID(N'{0}', N'U') AND last_value IS NOT NULL)
                                                        BEGIN
                                                            DBCC CHECKIDENT('{0}', RESEED, 0)
                                                        END;";

        private static readonly string DELETE_DOCUMENTS = "DELETE FROM Document";

        /// <summary>
        /// Each RESEED_* string is this pattern with one table name substituted once, when the
        /// class is initialised.
        /// </summary>
        private static readonly string RESEED_DOCUMENTS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Document");
        private static readonly string RESEED_DOCUMENT_ITEMS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "DocumentItem");

        /// <summary>
        /// Keeps the row with Id 1, which CustomerService treats as the default customer, and
        /// removes every other customer.
        /// </summary>
        private static readonly string DELETE_CUSTOMERS = "DELETE FROM Customer WHERE Id > 1";
        
        /// <summary>
        /// Unlike the patterned reseeds this one always runs and seeds to 1. With the kept row Id 1
        /// in place, the next inserted customer gets Id 2.
        /// </summary>
        private static readonly string RESEED_CUSTOMERS_IDENT = "DBCC CHECKIDENT ('Customer', RESEED, 1)";

        private static readonly string DELETE_OPEN_ORDERS = "DELETE FROM PosOrder";

        private static readonly string RESEED_OPEN_ORDERS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "PosOrder");

        private static readonly string DELETE_TAXES = "DELETE FROM Tax";

        private static readonly string RESEED_TAX_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Tax");

        private static readonly string DELETE_PROMOTIONS = "DELETE FROM Promotion";

        private static readonly string RESEED_PROMOTIONS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Promotion");

        private static readonly string DELETE_PRODUCTS = "DELETE FROM Product";
        
        private static readonly string RESEED_PRODUCTS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Product");
        
        private static readonly string DELETE_PRODUCT_GROUPS = "DELETE FROM ProductGroup";
        
        private static readonly string RESEED_PRODUCT_GROUPS_IDENT = string.Format(_CHECK_RESEED_PATTERN, "ProductGroup");

        private static readonly string DELETE_COUNTERS = "DELETE FROM Counter";

        private static readonly string DELETE_ZREPORT = "DELETE FROM ZReport";
        
        private static readonly string RESEED_ZREPORT_IDENT = string.Format(_CHECK_RESEED_PATTERN, "ZReport");

        private static readonly string DELETE_STARTING_CASH = "DELETE FROM StartingCash";
        
        private static readonly string RESEED_STARTING_CASH_IDENT = string.Format(_CHECK_RESEED_PATTERN, "StartingCash");

        private static readonly string DELETE_STOCK = "DELETE FROM Stock";
        
        private static readonly string RESEED_STOCK_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Stock");
        
        private static readonly string DELETE_POS_VOID = "DELETE FROM PosVoid";
        
        private static readonly string RESEED_POS_VOID_IDENT = string.Format(_CHECK_RESEED_PATTERN, "PosVoid");

        private static readonly string RESEED_PAYMENT_IDENT = string.Format(_CHECK_RESEED_PATTERN, "Payment");

        /// <summary>
        /// The database name and file path are passed as SQL parameters rather than formatted into
        /// the statement text.
        /// </summary>
        private static readonly string BACKUP_COMMAND = "BACKUP DATABASE @Database TO DISK = @Path";
        /// <summary>
        /// Declares an output variable, fills it from the instance's BackupDirectory registry value
        /// and selects it, so the scalar read in GetDefaultBackupPath returns the folder.
        /// </summary>
        private static readonly string GET_DEFAULT_BACKUP_LOCATION = " DECLARE @BackupDirectory NVARCHAR(100)   \n" +
                                                                        "EXEC master..xp_instance_regread @rootkey = 'HKEY_LOCAL_MACHINE',  \n" +
                                                                            "@key = 'Software\\Microsoft\\MSSQLServer\\MSSQLServer',  \n" +
                                                                            "@value_name = 'BackupDirectory', @BackupDirectory = @BackupDirectory OUTPUT;  \n" +
                                                                        "SELECT @BackupDirectory";
        /// <summary>
        /// Reads the backup file and checks that it is a complete, readable backup set without
        /// restoring anything.
        /// </summary>
        private static readonly string VERIFY_BACKUP = "RESTORE VERIFYONLY FROM DISK = @Path";

        /// <summary>
        /// The path is resolved by the SQL Server process, so it names a location as seen from the
        /// server machine. Verification runs only if the BACKUP statement returned without
        /// throwing.
        /// </summary>
        public void Backup(string path)
        {
            Execute(BACKUP_COMMAND, new QueryParameter[] {
                new QueryParameter("Database", Configuration<Config>.Instance.Database),
                new QueryParameter("Path", path)
            });
            Execute(VERIFY_BACKUP, new QueryParameter[] { new QueryParameter("Path", path) });
        }

        public string GetDefaultBackupPath()
        {
            return this.Get<string>(GET_DEFAULT_BACKUP_LOCATION);
        }

        /// <summary>
        /// Documents, Z-reports, starting cash, stock, voids and counters are always cleared.
        /// resetCustomers also removes every customer except Id 1. resetProducts also removes open
        /// orders, promotions, products, product groups and taxes.
        /// </summary>
        public void ResetDatabase(bool resetProducts, bool resetCustomers)
        {
            // Every statement goes through connector with the transaction below, which ties it to
            // the SqlConnection opened here rather than to a connection of the connector's own.
            using (var connector = new Connector())
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(Connector.ConnectionString))
                {
                    connection.Open();

                    // One transaction covers every delete and reseed, so the reset either applies
                    // to all listed tables or to none.
                    using (System.Data.SqlClient.SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Documents are deleted first; the Document, DocumentItem and Payment
                            // identities are reseeded right after.
                            connector.Execute(DELETE_DOCUMENTS, null, transaction);

                            connector.Execute(RESEED_DOCUMENTS_IDENT, null, transaction);
                            connector.Execute(RESEED_DOCUMENT_ITEMS_IDENT, null, transaction);

                            // reseed payments after deleting documents
                            connector.Execute(RESEED_PAYMENT_IDENT, null, transaction);

                            if (resetCustomers)
                            {
                                connector.Execute(DELETE_CUSTOMERS, null, transaction);

                                connector.Execute(RESEED_CUSTOMERS_IDENT, null, transaction);
                            }

                            if (resetProducts)
                            {
                                // Within this block the order is open orders, promotions,
                                // products, product groups and taxes. When adding a table, delete
                                // rows that reference others before the rows they reference, since
                                // each DELETE runs as its own statement.
                                connector.Execute(DELETE_OPEN_ORDERS, null, transaction);

                                connector.Execute(RESEED_OPEN_ORDERS_IDENT, null, transaction);

                                connector.Execute(DELETE_PROMOTIONS, null, transaction);

                                connector.Execute(RESEED_PROMOTIONS_IDENT, null, transaction);

                                connector.Execute(DELETE_PRODUCTS, null, transaction);

                                connector.Execute(RESEED_PRODUCTS_IDENT, null, transaction);

                                connector.Execute(DELETE_PRODUCT_GROUPS, null, transaction);

                                connector.Execute(RESEED_PRODUCT_GROUPS_IDENT, null, transaction);

                                connector.Execute(DELETE_TAXES, null, transaction);

                                connector.Execute(RESEED_TAX_IDENT, null, transaction);
                            }

                            // Z-reports are deleted before starting cash, as the note below
                            // requires.
                            connector.Execute(DELETE_ZREPORT, null, transaction);

                            connector.Execute(RESEED_ZREPORT_IDENT, null, transaction);

                            // delete starting cash after zreports as starting cash is referenced in zreport

                            connector.Execute(DELETE_STARTING_CASH, null, transaction);

                            connector.Execute(RESEED_STARTING_CASH_IDENT, null, transaction);

                            connector.Execute(DELETE_STOCK, null, transaction);

                            connector.Execute(RESEED_STOCK_IDENT, null, transaction);

                            connector.Execute(DELETE_POS_VOID, null, transaction);

                            connector.Execute(RESEED_POS_VOID_IDENT, null, transaction);

                            // Counter rows are cleared without any identity reseed.
                            connector.Execute(DELETE_COUNTERS, null, transaction);

                            // Reached only after every statement above succeeded.
                            transaction.Commit();
                        }
                        catch
                        {
                            // A failing rollback is swallowed so that throw rethrows the original
                            // exception with its stack trace, not the rollback error.
                            try { transaction.Rollback(); } catch { }
                            
                            throw;
                        }
                    }
                }
            }
        }
    }
}

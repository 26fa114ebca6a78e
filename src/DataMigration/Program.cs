/*
 * Console entry point that takes one local database file, sets the SQL login from environment
 * variables, registers the cash register and document number services, and connects to the
 * configured server before migrating. Run builds one ImportContext that every importer shares, so
 * id maps filled by an early step are read by later ones. GetImporters finds the importers by
 * reflection and orders them by ImportOrder, then by type name. The first exception stops the run
 * with exit code 1.
 */
using Brinevex.Modularity.Infrastructure;
using Brinevex.Networking;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core;
using Brinevex.Pos.Facade;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DataMigration
{
    /// <summary>
    /// Copies a local database file into the SQL Server database of the Networking Config.xml.
    /// The SQL login comes from BRINEVEX_SQL_USER and BRINEVEX_SQL_PASSWORD.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 1 for a wrong argument count or a file that does not exist.
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.WriteLine("Usage: DataMigration <local database file>");
                return 1;
            }

            // An unset variable gives null.
            Credentials.UserName = Environment.GetEnvironmentVariable("BRINEVEX_SQL_USER");
            Credentials.Password = Environment.GetEnvironmentVariable("BRINEVEX_SQL_PASSWORD");

            BrinevexContainer.Register<ICashRegisterService>(new CashRegisterService());
            BrinevexContainer.Register<IDocumentNumberService>(new DocumentNumberService());

            var config = Configuration<Config>.Instance;

            if (!new ConnectionService().Connect())
            {
                // CashRegister may be null, so the message uses ?. to read its id.
                Console.WriteLine($"Cannot connect to database \"{config.Database}\" on \"{config.Server}\" with cash register {config.CashRegister?.Id}.");
                return 1;
            }

            Console.WriteLine($"Migrating {args[0]} into database \"{config.Database}\" on \"{config.Server}\".");

            return Run(new SourceServices(args[0]), new TargetServices(), Console.Out);
        }

        /// <summary>
        /// Runs every importer in order and returns the exit code: 0, or 1 after printing the
        /// message of the failure that stopped the migration.
        /// </summary>
        public static int Run(SourceServices source, TargetServices target, TextWriter output)
        {
            var context = new ImportContext(source, target);

            try
            {
                foreach (var importer in GetImporters())
                {
                    output.WriteLine(importer.DisplayMessage);
                    // Import takes the context with in, but ImportContext is a class, so importers
                    // can still add to its maps.
                    importer.Import(context);
                }
            }
            catch (Exception ex)
            {
                // A ValidationException gets its own label; no step after the failing one runs.
                output.WriteLine((ex is ValidationException ? "Validation failed:" : "Migration failed:") + Environment.NewLine + ex.Message);
                return 1;
            }

            output.WriteLine("Migration completed.");
            return 0;
        }

        private static IEnumerable<IDataImporter> GetImporters()
        {
            // Only types that carry ImporterAttribute and implement IDataImporter are kept. Each
            // one needs a public parameterless constructor for CreateInstance, and ToList creates
            // every importer before the first one runs.
            return typeof(Program).Assembly.GetTypes()
                .Select(type => new { Type = type, Attribute = type.GetCustomAttribute<ImporterAttribute>() })
                .Where(x => x.Attribute != null && typeof(IDataImporter).IsAssignableFrom(x.Type))
                .OrderBy(x => x.Attribute.Order)
                .ThenBy(x => x.Type.Name)
                .Select(x => (IDataImporter)Activator.CreateInstance(x.Type))
                .ToList();
        }
    }
}

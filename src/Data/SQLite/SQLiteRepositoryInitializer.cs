using Brinevex.Pos.Core;
using System;
using System.Data.SQLite;
using System.IO;

namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// Binds repositories to a database file, creating the file from the schema that ships in
    /// this assembly when it does not exist yet.
    /// </summary>
    public static class SQLiteRepositoryInitializer
    {
        private const string SchemaResource = "Brinevex.Storage.Local.Schema.sql";

        /// <summary>
        /// The database file used when none is given: Data/Brinevex.db under the local
        /// application data folder.
        /// </summary>
        public static string DefaultDatabaseFile
        {
            get
            {
                return Path.Combine(ApplicationData.GetLocalApplicationDataDirectory(), "Data", "Brinevex.db");
            }
        }

        public static T Init<T>(string file) where T : IDataRepository, new()
        {
            if (!File.Exists(file))
            {
                CreateDatabase(file);
            }

            return new T { DataFile = file };
        }

        private static void CreateDatabase(string file)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(directory);

            string schema;
            using (Stream stream = typeof(SQLiteRepositoryInitializer).Assembly.GetManifestResourceStream(SchemaResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The database schema " + SchemaResource + " is not in the assembly.");
                }

                using (var reader = new StreamReader(stream))
                {
                    schema = reader.ReadToEnd();
                }
            }

            try
            {
                using (var connector = new Connector(file))
                using (SQLiteConnection connection = connector.GetConnection())
                {
                    connection.Open();
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        connector.Execute(schema, null, connection);
                        transaction.Commit();
                    }
                }
            }
            catch
            {
                // A half-built file would be taken for a database on the next start.
                SQLiteConnection.ClearAllPools();
                File.Delete(file);
                throw;
            }
        }
    }
}

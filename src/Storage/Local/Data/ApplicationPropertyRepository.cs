/*
 * Stores named application properties in the ApplicationProperty table of the instance's data
 * file, and copies that whole database to another path. Insert and GetById first look the table up
 * in sqlite_master. When it is absent they do nothing and return false or null. The lookup caches
 * only a positive result.
 */
using Brinevex.Data.SQLite;
using System;
using System.Data.Common;
using System.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data
{
    public class ApplicationPropertyRepository : DataRepository<ApplicationProperty>
    {
        private static readonly string SAVE_PROPERTY = "INSERT OR REPLACE INTO ApplicationProperty (Name, Value) VALUES (:Name, :Value)";
        private static readonly string SELECT_PROPERTY = "SELECT Name, Value FROM ApplicationProperty WHERE Name=:Name";
        static readonly string APPLICATION_PROPERTY_TABLE_EXISTS = "SELECT name FROM sqlite_master WHERE type='table' AND name='ApplicationProperty'";

        /// <summary>
        /// Kept per instance, as each has its own data file. Only a found table is cached; while
        /// missing, each access queries sqlite_master again.
        /// </summary>
        bool? _applicationTableExists;

        bool ApplicationPropertiesTableExists
        {
            get
            {
                if (!_applicationTableExists.HasValue || _applicationTableExists == false)
                {
                    var tableName = this.Get<string>(APPLICATION_PROPERTY_TABLE_EXISTS);

                    // A non-null name from the query counts as the table being present.
                    _applicationTableExists = tableName != null;
                }

                return _applicationTableExists.Value;
            }
        }

        public override bool Insert(ApplicationProperty property)
        {
            if (!ApplicationPropertiesTableExists)
            {
                return false;
            }

            // INSERT OR REPLACE overwrites a row that conflicts on a unique key instead of
            // failing. The result is true when at least one row was affected.
            return Execute(SAVE_PROPERTY,
                new SQLiteQueryParameter("Name", property.Name),
                new SQLiteQueryParameter("Value", property.Value)) > 0;
        }

        /// <summary>
        /// Gets ApplicationProperty from repository.
        /// </summary>
        /// <param name="id">Setting name</param>
        /// <returns>ApplicationProperty</returns>
        public override ApplicationProperty GetById(object id)
        {
            if (!ApplicationPropertiesTableExists)
            {
                return null;
            }

            // Opens a separate connector on the same data file for this one query and disposes it
            // afterwards.
            using (var connector = new Connector(this.DataFile))
            {
                return connector.SelectEntity<ApplicationProperty>(SELECT_PROPERTY,
                    SQLiteQueryParameter.Single("Name", id));
            }
        }

        public void Backup(string path)
        {
            using (SQLiteConnection sourceConnection = new SQLiteConnection(string.Format("Data Source={0}; Version=3;", this.DataFile)))
            {
                using (SQLiteConnection destinationConnection = new SQLiteConnection(string.Format("Data Source={0}; Version=3;", path)))
                {
                    sourceConnection.Open();
                    destinationConnection.Open();

                    // Copies all pages of the main database in one step into the destination's
                    // main database: -1 pages, no progress callback and no retry wait.
                    sourceConnection.BackupDatabase(destinationConnection, "main", "main", -1, null, 0);

                    sourceConnection.Close();
                    destinationConnection.Close();
                }
            }
            //This fixes corrupted issues reported by some users.
            using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0}; Version=3;", path)))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "pragma schema_version";

                    cmd.ExecuteNonQuery();

                    conn.Close();
                }
            }
        }
    }
}

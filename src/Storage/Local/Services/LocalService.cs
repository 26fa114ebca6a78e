using Brinevex.Data.SQLite;
using System;

namespace Brinevex.Storage.Local.Services
{
    /// <summary>
    /// Local service that is associated with a database-file
    /// </summary>
    public abstract class LocalService : IDisposable
    {
        private string _databaseFilePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalService"/> class.
        /// </summary>
        public LocalService()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalService"/> class.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        public LocalService(string dataFile)
            : this()
        {
            this.DatabaseFile = dataFile;
        }

        protected string DatabaseFile
        {
            get
            {
                // A null path falls back to the default file, so the parameterless constructor or
                // assigning null targets the default database.
                return _databaseFilePath ?? SQLiteRepositoryInitializer.DefaultDatabaseFile;
            }

            set
            {
                _databaseFilePath = value;
            }
        }

        /// <summary>
        /// Initializes the repository.
        /// </summary>
        protected T InitializeRepository<T>() where T : IDataRepository, new()
        {
            // Repositories open the resolved path, which is the default file when none was set.
            return SQLiteRepositoryInitializer.Init<T>(DatabaseFile);
        }

        public void Dispose()
        {
            Dispose(true);
            // Subclasses do their cleanup in Dispose(bool), so finalization is skipped.
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        { }
    }
}

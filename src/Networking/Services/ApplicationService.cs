/*
 * Serves application-level settings and database maintenance. Named properties are read and
 * written through ApplicationPropertyRepository; the account email, application id and onboarding
 * status are specific property names over that store. Backups go through BackupRepository into the
 * server's default backup folder, and the file is moved afterwards. ResetDatabase always takes
 * such a backup before the repository resets data. The SystemRepository is only built on the first
 * OptimizeDatabase call.
 */
using System;
using System.Linq;
using System.IO;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Common.Logging;
using Brinevex.Pos.Facade.Services;
using Brinevex.Networking.Data;
using System.Data.SQLite;
using Brinevex.Data;

namespace Brinevex.Networking.Services
{
    public class ApplicationService : IApplicationService
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger<ApplicationService>();

        private ApplicationPropertyRepository repository = new ApplicationPropertyRepository();
        private BackupRepository backupRepository = new BackupRepository();
        private Lazy<SystemRepository> sysRepository = new Lazy<SystemRepository>(() => new SystemRepository());

        /// <summary>
        /// Static, so the cached id is shared by every instance for the life of the process.
        /// </summary>
        private static Guid? _applicationId;
        

        /// <summary>
        /// Returns the file path of the backup directory on MSSQL
        /// </summary>
        /// <returns></returns>
        private static string GetBackupDirPath()
        {
            // Path to the Data folder, typically in C:\Users\\AppData\Local\Brinevex\POS\Data\Backup\MSSQL
            return Path.Combine(ApplicationData.GetLocalApplicationDataDirectory(), @"Data", "Backup", "MSSQL");
        }

        public string BackupFileExtension
        {
            get
            {
                return ".bak";
            }
        }

        public bool AddProperty(ApplicationProperty property)
        {
            return this.repository.Insert(property);
        }

        public string GetAccountEmail()
        {
            return GetProperty("Application.User.Email")?.Value;
        }

        /// <summary>
        /// Returns client's application id. If not set, new is generated.
        /// </summary>
        /// <returns></returns>
        public Guid GetApplicationId()
        {
            // The first call reads the stored property. When it is missing or empty, a new GUID is
            // stored and returned without filling the cache, so the next call reads it back and
            // caches it.
            if (!_applicationId.HasValue)
            {
                var id = GetProperty("Application.Id")?.Value;

                if (String.IsNullOrEmpty(id))
                {
                    var newId = Guid.NewGuid();

                    this.AddProperty(new ApplicationProperty("Application.Id", newId.ToString()));

                    return newId;
                }
                else
                {
                    _applicationId = new Guid(id);
                }
            }

            return _applicationId.Value;
        }

        public Brinevex.Pos.Core.OnboardingStatus GetOnboardingStatus()
        {
            var status = GetProperty("Application.OnboardingStatus")?.Value;

            if (status == null)
            {
                return Pos.Core.OnboardingStatus.None;
            }

            // A value that does not parse leaves 0, which is cast to the enum like any other
            // number.
            int value = 0;
            int.TryParse(status, out value);

            try
            {
                return (Pos.Core.OnboardingStatus)value;
            }
            catch
            {
                return Pos.Core.OnboardingStatus.None;
            }
        }


        public ApplicationProperty GetProperty(string name)
        {
            return this.repository.GetById(name);
        }

        public ApplicationProperty GetProperty(string name, string defaultValue)
        {
            // The default-valued property is built in memory only and is not stored.
            return this.GetProperty(name) ?? new ApplicationProperty(name, defaultValue);
        }

        public BackupDatabaseResult BackupDatabase(string path = null)
        {
            var result = new BackupDatabaseResult();
            // The name carries a local timestamp down to the second, so two backups within the
            // same second get the same name.
            var fileName = "brinevex-db-backup-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".bak";

            if (String.IsNullOrEmpty(path))
            {
                // Use default path

                logger.Debug("Backup path not set. Using database directory.");

                // Path to the Data folder, typically in C:\Users\\AppData\Local\Brinevex\POS\Data\Backup\MSSQL

                var dir = GetBackupDirPath();

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Only the default case builds a file name; a path from the caller is used as the
                // full destination file path.
                path = System.IO.Path.Combine(dir, fileName);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Info("Backing up database to " + path + ".");
            }

            try
            {
                //
                // MS SQL server cannot create files in Program Files without elevation,
                // use server default backup path to backup database, and
                // move backup files afterwards

                logger.Debug("Generating temp file path for backup file...");

                var tempPath = System.IO.Path.Combine(this.backupRepository.GetDefaultBackupPath(), fileName);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Backing up database to temp path at " + tempPath);
                }

                this.backupRepository.Backup(tempPath);

                logger.Debug("Backup completed. Checking if file exists and moving temp file to " + path);

                // Success is set once the server backup returns, and Path points at the temporary
                // file until the move is confirmed.
                result.Success = true;

                result.Path = tempPath;

                if (File.Exists(tempPath))
                {
                    // File created on temp location, move to target

                    logger.Debug("Temp file exists. Moving to " + path);

                    // File.Move throws if the destination already exists, and the catch below
                    // turns that into a failed result.
                    File.Move(tempPath, path);

                    if (File.Exists(path))
                    {
                        result.Path = path;
                    }
                }
                else
                {
                    logger.Warning("Unable to move backup file from \"" + tempPath + "\" to \"" + path + "\"");
                }
            }
            catch (Exception e)
            {
                // Any exception from building the temp path, the backup or the move ends up here
                // and is reported through the result instead of being rethrown.
                logger.Error(e);

                result.Success = false;
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        public void ResetDatabase(bool products, bool customers)
        {
            // The backup goes to the default folder, and its result is not checked before the
            // reset runs.
            this.BackupDatabase();
            this.backupRepository.ResetDatabase(products, customers);
        }

        public string GetConnectionString()
        {
            return Brinevex.Data.Connector.ConnectionString;
        }

        public void OptimizeDatabase()
        {
            this.sysRepository.Value.OptimizeDatabase();
        }
    }
}

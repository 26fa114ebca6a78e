/*
 * Handles users and access control over a user repository. Security keys are loaded once into a
 * static name-to-level dictionary shared by all instances. The highest access level among users is
 * cached per instance and refreshed whenever a user is saved. IsAuthorized compares a user's
 * access level with the level of the requested key. Users at the highest level pass every check.
 * Delete turns SQLite constraint errors into DataViolationException.
 */
using Brinevex.Common.Logging;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Brinevex.Storage.Local.Services
{
    public class UserService : LocalService, IUserService
    {
        #region Fields

        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so it is filled on first use by any instance and then shared by all of them.
        /// SetSecurityLevel edits this same dictionary.
        /// </summary>
        private static Dictionary<String, Int32> _securityKeys = null;

        private UserRepository userRepository = new UserRepository();
        /// <summary>
        /// Null until GetMaxAccessLevel runs. IsAuthorized loads it on demand and Save reloads it
        /// after a user changes.
        /// </summary>
        private Int32? maxAccessLevel;
        #endregion

        #region Constructors

        public UserService() : base()
        {
            this.InitializeRepositories();
        }

        public UserService(String dataFile) : base(dataFile)
        {
            this.InitializeRepositories();
        }

        #endregion

        #region Properties

        private Dictionary<String, Int32> SecurityKeys
        {
            get
            {
                if (_securityKeys == null)
                {
                    _securityKeys = GetSecurityKeysDictionary();
                }

                return _securityKeys;
            }
        }

        private Dictionary<String, Int32> GetSecurityKeysDictionary()
        {
            var dictionary = new Dictionary<String, Int32>();

            foreach (var securityKey in this.GetSecurityKeys())
            {
                // Dictionary.Add throws ArgumentException when two security keys have the same
                // name, so key names must be unique.
                dictionary.Add(securityKey.Name, securityKey.Level);
            }

            return dictionary;
        }

        #endregion

        private void InitializeRepositories()
        {
            this.userRepository = this.InitializeRepository<UserRepository>();
        }

        /// <summary>
        /// Authenticates user with the given credentials
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <returns>User if authenticated, otherwise null</returns>
        public User Authenticate(String username, String password)
        {
            return this.userRepository.GetUser(password);
        }

        public IEnumerable<SecurityKey> GetSecurityKeys()
        {
            return this.userRepository.GetSecurityKeys();
        }

        /// <summary>
        /// A key name with no entry returns level 0.
        /// </summary>
        public Int32 GetSecurityLevel(String name)
        {
            if (this.SecurityKeys.ContainsKey(name))
            {
                return this.SecurityKeys[name];
            }

            return 0;
        }

        /// <summary>
        /// A null user is never authorized.
        /// </summary>
        public Boolean IsAuthorized(User user, String securityKey)
        {
            if (user != null)
            {
                // A key with no recorded level is not restricted, so any user passes.
                if (this.SecurityKeys.ContainsKey(securityKey) == false)
                {
                    return true;
                }

                if (!this.maxAccessLevel.HasValue)
                {
                    this.GetMaxAccessLevel();
                }

                // Users with the highest access level found among all users pass every restricted
                // key, whatever that key's level.
                if (user.AccessLevel == this.maxAccessLevel)
                {
                    return true;
                }
                else
                {
                    // Otherwise the key's level must not exceed the user's. For example, a key at
                    // level 3 allows users at levels 3 and up and refuses level 2.
                    return this.SecurityKeys[securityKey] <= user.AccessLevel;
                }
            }

            return false;
        }

        public void Save(User user)
        {
            if (user.Id == null)
            {
                this.userRepository.Insert(user);
            }
            else
            {
                this.userRepository.Update(user);
            }

            // Saving may add or change the highest access level, so the cached value is reloaded
            // and IsAuthorized checks use the new one.
            this.GetMaxAccessLevel();
        }

        public void SetSecurityLevel(SecurityKey securityKey)
        {
            this.userRepository.SetSecurityLevel(securityKey);

            // The repository is written first, then the shared dictionary is updated or extended
            // so later checks see the new level without reloading.
            if (SecurityKeys.ContainsKey(securityKey.Name))
            {
                SecurityKeys[securityKey.Name] = securityKey.Level;
            }
            else
            {
                SecurityKeys.Add(securityKey.Name, securityKey.Level);
            }
        }

        public User GetUserById(Object id)
        {
            return this.userRepository.GetUserById(id);
        }

        public IEnumerable<User> GetUsers()
        {
            return this.userRepository.All();
        }

        public void Delete(User user)
        {
            try
            {
                this.userRepository.Delete(user.Id);
            }
            catch (SQLiteException exception)
            {
                // A SQLite constraint error, such as one raised when rows elsewhere still
                // reference the user, becomes a DataViolationException. Other SQLite errors are
                // thrown again without being logged. All other exceptions are logged, then thrown
                // again.
                if (exception.ErrorCode == (int)SQLiteErrorCode.Constraint)
                {
                    throw new DataViolationException();
                }
                else
                {
                    throw exception;
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception);
                throw exception;
            }
        }

        public Int32 GetMaxAccessLevel()
        {
            // Stores the repository's value in the cache and returns it. IsAuthorized calls this
            // before its first comparison.
            this.maxAccessLevel = this.userRepository.GetMaxAccessLevel();

            return this.maxAccessLevel.Value;
        }

        public User GetUserByEmail(String email)
        {
            return this.userRepository.GetUserByEmail(email);
        }
    }
}

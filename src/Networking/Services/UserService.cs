/*
 * Manages users and checks permissions by comparing access levels with security key levels. Key
 * levels are loaded once into a static name-to-level dictionary that all instances share, and
 * SetSecurityLevel keeps that dictionary in step with the store. IsAuthorized compares a user's
 * access level with a key's level and lets users at the highest access level pass every key. That
 * highest level is cached per instance and refreshed whenever a user is saved.
 */
using Brinevex.Common.Logging;
using Brinevex.Data.Exceptions;
using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;

namespace Brinevex.Networking.Services
{
    public class UserService : IUserService
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger<UserService>();

        private UserRepository userRepository = new UserRepository();

        private static Dictionary<string, int> _securityKeys;

        /// <summary>
        /// Null until GetMaxAccessLevel first runs. IsAuthorized triggers that load on demand.
        /// </summary>
        private int? maxAccessLevel = null;

        private Dictionary<string, int> SecurityKeys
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

        private Dictionary<string, int> GetSecurityKeysDictionary()
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (var key in GetSecurityKeys())
            {
                // Dictionary.Add throws ArgumentException if two keys share a name.
                result.Add(key.Name, key.Level);
            }

            return result;
        }

        /// <summary>
        /// Authenticates user by username and password.
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <returns>Authenticated user or null if username/password combination is bad.</returns>
        public User Authenticate(string username, string password)
        {
            return userRepository.GetUser(password);
        }

        public IEnumerable<SecurityKey> GetSecurityKeys()
        {
            return userRepository.GetSecurityKeys();
        }

        public int GetSecurityLevel(string name)
        {
            if (SecurityKeys.ContainsKey(name))
            {
                return SecurityKeys[name];
            }
            // Key names that are not in the dictionary report level 0.
            return 0;
        }

        public bool IsAuthorized(User user, string securityKey)
        {
            if (user != null)
            {
                // A key with no configured level places no restriction, so any non-null user
                // passes. A null user is always refused.
                if (!SecurityKeys.ContainsKey(securityKey))
                {
                    return true;
                }
                if (!maxAccessLevel.HasValue)
                {
                    GetMaxAccessLevel();
                }
                // Users at the highest access level the repository reports pass every key,
                // whatever the key's level.
                if (user.AccessLevel == maxAccessLevel)
                {
                    return true;
                }

                // Example: a key at level 3 refuses a user at level 2 and admits users at level 3
                // or 4.
                return SecurityKeys[securityKey] <= user.AccessLevel;
            }
            return false;
        }

        /// <summary>
        /// Inserts or updates a user.
        /// </summary>
        /// <param name="user"></param>
        public void Save(User user)
        {
            if (user.Id == null)
            {
                userRepository.Insert(user);
            }
            else
            {
                userRepository.Update(user);
            }

            // Saving a user can change the highest access level, so the cached maximum is
            // refreshed after every insert or update.
            GetMaxAccessLevel();
        }

        public void SetSecurityLevel(SecurityKey securityKey)
        {
            userRepository.SetSecurityLevel(securityKey);

            // The store is written first. The shared dictionary is then updated or extended, so
            // later checks see the new level without a reload.
            if (SecurityKeys.ContainsKey(securityKey.Name))
            {
                SecurityKeys[securityKey.Name] = securityKey.Level;
            }
            else
            {
                SecurityKeys.Add(securityKey.Name, securityKey.Level);
            }
        }

        /// <summary>
        /// Get the user with the id
        /// </summary>
        /// <param name="id">User identifier</param>
        /// <returns></returns>
        public User GetUserById(object id)
        {
            return userRepository.GetUserById(id);
        }

        /// <summary>
        /// Gets the list of all users.
        /// </summary>
        /// <returns>List of users.</returns>
        public IEnumerable<User> GetUsers()
        {
            return userRepository.All();
        }

        public void Delete(User user)
        {
            // Constraint failures become DataViolationException with the repository's message. Any
            // other exception is logged and then thrown again.
            try
            {
                userRepository.Delete(user.Id);
            }
            catch (DataConstraintException exc)
            {
                throw new DataViolationException(exc.Message);
            }
            catch (Exception exc)
            {
                logger.Error(exc);
                throw exc;
            }
        }

        public int GetMaxAccessLevel()
        {
            maxAccessLevel = userRepository.GetMaxAccessLevel();
            return maxAccessLevel.Value;
        }

        public User GetUserByEmail(string email)
        {
            return userRepository.GetUserByEmail(email);
        }
    }
}

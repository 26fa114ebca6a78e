/*
 * Maps users and security keys to the SQLite file through the DataRepository helpers, and one
 * shared UserRowMapper turns every user row into a User. Each password passes through HashPassword
 * before it reaches a query, so login, insert, update and the duplicate check all compare the same
 * hex SHA-256 text. Insert and Update call ValidatePassword first, which throws when a different
 * user already holds that hash. Because of that check, a password alone picks out one user in
 * GetUser.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Reads and writes cashiers and the security key levels; passwords are stored as a SHA-256
    /// hash, compared as hashes and never read back.
    /// </summary>
    public class UserRepository : DataRepository<User>
    {
        /// <summary>
        /// Each lookup appends a WHERE clause to GET_ALL_USERS, so every lookup returns the same
        /// columns for userRowMapper.
        /// </summary>
        static readonly string
            GET_ALL_USERS = "SELECT Id, FirstName, LastName, AccessLevel, IsEnabled, Email FROM [User]",
            GET_BY_PASSWORD = GET_ALL_USERS + " WHERE IsEnabled=1 AND Password=:Password",
            GET_BY_ID = GET_ALL_USERS + " WHERE Id=:Id",
            GET_BY_EMAIL = GET_ALL_USERS + " WHERE Email=:Email COLLATE NOCASE";

        static readonly string SELECT_SECURITY_KEYS = "SELECT Name, Level FROM SecurityKey";

        /// <summary>
        /// INSERT OR REPLACE turns saving into an upsert whenever the new row collides with a
        /// unique constraint of SecurityKey; the schema decides which columns those are.
        /// </summary>
        static readonly string SAVE_SECURITY_KEY = "INSERT OR REPLACE INTO SecurityKey (Name, Level) VALUES (:Name, :Level)";

        static readonly string INSERT_USER = "INSERT INTO [User] (FirstName, LastName, AccessLevel, Password, IsEnabled, Email) VALUES (:FirstName, :LastName, :AccessLevel, :Password, :IsEnabled, :Email)";

        /// <summary>
        /// IFNULL(:Password, Password) keeps the stored hash when the bound value is null, which
        /// happens when User.Password is null because HashPassword passes null through.
        /// </summary>
        static readonly string UPDATE_USER = "UPDATE [User] SET FirstName=:FirstName, LastName=:LastName, IsEnabled=:IsEnabled, Email=:Email, AccessLevel=:AccessLevel, Password=IFNULL(:Password, Password) WHERE Id=:Id";

        static readonly string GET_MAX_ACCESS_LEVEL = "SELECT MAX(AccessLevel) FROM [User]";

        /// <summary>
        /// Id &lt;&gt; :Id leaves out the user being saved, so re-saving one's own password passes;
        /// Insert passes 0 so that every existing row is checked.
        /// </summary>
        static readonly string VALIDATE_PASSWORD = "SELECT Id FROM [User] WHERE Id <> :Id AND Password=:Password";

        static readonly UserRowMapper userRowMapper = new UserRowMapper();

        private static string HashPassword(string password)
        {
            // Gives 64 uppercase hex characters, for example "abc" becomes text starting BA7816BF;
            // null stays null so an update can keep the old hash.
            return password == null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }

        private void ValidatePassword(object userId, string password)
        {
            // Any row found means another user already has this password, and the save is refused
            // with InvalidPasswordException before anything is written.
            if (Get<object>(VALIDATE_PASSWORD,
                new SQLiteQueryParameter("Id", userId),
                new SQLiteQueryParameter("Password", HashPassword(password))) != null)
                throw new InvalidPasswordException();
        }

        public override IEnumerable<User> All()
        {
            return this.GetList<User>(GET_ALL_USERS, userRowMapper);
        }

        /// <summary>
        /// Returns the enabled user with the provided password, or null.
        /// </summary>
        public User GetUser(string password)
        {
            // A disabled user's password finds no row here even though the hash matches.
            return this.Get<User>(GET_BY_PASSWORD, SQLiteQueryParameter.Single("Password", HashPassword(password)), userRowMapper);
        }

        public IEnumerable<SecurityKey> GetSecurityKeys()
        {
            using (var db = new Connector(this.DataFile))
            {
                return db.Select<SecurityKey>(SELECT_SECURITY_KEYS, null);
            }
        }

        public void SetSecurityLevel(SecurityKey securityKey)
        {
            this.Execute(SAVE_SECURITY_KEY,
                new SQLiteQueryParameter("Name", securityKey.Name),
                new SQLiteQueryParameter("Level", securityKey.Level));
        }

        public void Update(User user)
        {
            // A null password means the stored one is kept, so the duplicate check is skipped and
            // UPDATE_USER leaves the column as it is.
            if (user.Password != null)
            {
                ValidatePassword(user.Id, user.Password);
            }

            this.Execute(UPDATE_USER, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("Id", user.Id),
                new SQLiteQueryParameter("FirstName", user.FirstName),
                new SQLiteQueryParameter("LastName", user.LastName),
                new SQLiteQueryParameter("AccessLevel", user.AccessLevel),
                new SQLiteQueryParameter("Password", HashPassword(user.Password)),
                new SQLiteQueryParameter("IsEnabled", user.IsEnabled),
                new SQLiteQueryParameter("Email", user.Email)
            });
        }

        public override bool Insert(User user)
        {
            long id;

            // Checked with id 0 so the new password must differ from every existing user's. A null
            // password becomes a null hash, and Password=NULL is never true in SQL, so that check
            // passes.
            ValidatePassword(0, user.Password);

            this.Execute(INSERT_USER, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("FirstName", user.FirstName),
                new SQLiteQueryParameter("LastName", user.LastName),
                new SQLiteQueryParameter("AccessLevel", user.AccessLevel),
                new SQLiteQueryParameter("Password", HashPassword(user.Password)),
                new SQLiteQueryParameter("IsEnabled", user.IsEnabled),
                new SQLiteQueryParameter("Email", user.Email)
            }, out id);

            // The id is copied whatever its value; only the return value tells whether a row was
            // added.
            user.Id = id;

            return id > 0;
        }

        public User GetUserById(object id)
        {
            return this.Get<User>(GET_BY_ID, SQLiteQueryParameter.Single("Id", id), userRowMapper);
        }

        /// <summary>
        /// Returns maximum access level; an empty table gives a null maximum, read as 0.
        /// </summary>
        public int GetMaxAccessLevel()
        {
            return Convert.ToInt32(Get<long>(GET_MAX_ACCESS_LEVEL));
        }

        public User GetUserByEmail(string email)
        {
            return this.Get<User>(GET_BY_EMAIL, SQLiteQueryParameter.Single("Email", email), userRowMapper);
        }
    }
}

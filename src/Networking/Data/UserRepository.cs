using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Data;
using System.Collections.Generic;
using Brinevex.Networking.Data.RowMappers;
using System.Transactions;
using System;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Reads and writes cashiers and the security key levels; passwords are hashed and compared
    /// inside the database and never read back.
    /// </summary>
    public class UserRepository : EntityRepository<User>
    {
        static readonly string
            GET_ALL_USERS = "SELECT Id, FirstName, LastName, AccessLevel, IsEnabled, Email FROM [User]",
            GET_BY_PASSWORD = GET_ALL_USERS + " WHERE IsEnabled=1 AND PWDCOMPARE(@Password, Password)=1",
            GET_BY_ID = GET_ALL_USERS + " WHERE Id = @id",
            GET_BY_EMAIL = GET_ALL_USERS + " WHERE Email = @email";

        static readonly string SELECT_SECURITY_KEYS = "SELECT Name, Level FROM SecurityKey";

        static readonly string DELETE_SECURITY_KEY = "DELETE FROM SecurityKey WHERE Name=@Name";

        static readonly string INSERT_SECURITY_KEY = "INSERT INTO SecurityKey (Name, Level) VALUES (@Name, @Level)";

        static readonly string INSERT_USER = "INSERT INTO [User] (FirstName, Lastname, AccessLevel, Password, IsEnabled, Email) OUTPUT INSERTED.[Id] VALUES (@FirstName, @Lastname, @AccessLevel, PWDENCRYPT(@Password), @IsEnabled, @Email)";

        /// <summary>
        /// A null password keeps the stored hash, so an update without a new password leaves the
        /// login unchanged.
        /// </summary>
        static readonly string UPDATE_USER = "UPDATE [User] SET FirstName=@FirstName, Lastname=@Lastname, IsEnabled=@IsEnabled, Email=@Email, AccessLevel=@AccessLevel, Password = CASE WHEN @Password IS NULL THEN Password ELSE PWDENCRYPT(@Password) END WHERE Id=@Id";

        static readonly string GET_MAX_ACCESS_LEVEL = "SELECT MAX(AccessLevel) FROM [User]";

        /// <summary>
        /// Finds any other user already using this password; excluding the user's own id lets an
        /// unchanged password pass on update.
        /// </summary>
        static readonly string VALIDATE_PASSWORD = "SELECT Id FROM [User] WHERE Id <> @Id AND PWDCOMPARE(@Password, Password)=1";

        static readonly UserRowMapper userRowMapper = new UserRowMapper();

        /// <summary>
        /// Validate password for eiter new or updated user record.
        /// </summary>
        /// <param name="userId">User Id.</param>
        /// <param name="password">Password value.</param>
        private void ValidatePassword(object userId, string password)
        {
            // Throws when the password is already taken, before anything is written.
            if (Get<object>(VALIDATE_PASSWORD,
                new QueryParameter("Id", userId),
                new QueryParameter("Password", password)) != null)
                throw new InvalidPasswordException();
        }

        /// <summary>
        /// Returns all users.
        /// </summary>
        /// <returns>IEnumerable<User></returns>
        public override IEnumerable<User> All()
        {
            return this.GetList<User>(GET_ALL_USERS, userRowMapper);
        }

        /// <summary>
        /// Returns the single instance for the provided password.
        /// </summary>
        /// <param name="password">Password to search.</param>
        /// <returns>Instance of User model or null if no entity was found.</returns>
        public User GetUser(string password)
        {
            return this.Get<User>(GET_BY_PASSWORD, QueryParameter.Single("Password", password), userRowMapper);
        }

        /// <summary>
        /// Returns a collection of security keys
        /// </summary>
        /// <returns>Collection of SecurityKey</returns>
        public IEnumerable<SecurityKey> GetSecurityKeys()
        {
            return this.GetEntities<SecurityKey>(SELECT_SECURITY_KEYS);
        }

        /// <summary>
        /// Sets security level for selected entity.
        /// </summary>
        /// <param name="securityKey">Security key to set.</param>
        public void SetSecurityLevel(SecurityKey securityKey)
        {
            // Delete then insert acts as an upsert by name; the two statements are not in a
            // transaction here, so a failed insert leaves the key removed.
            this.Execute(
                DELETE_SECURITY_KEY,
                QueryParameter.Single("Name", securityKey.Name));

            this.Execute(INSERT_SECURITY_KEY,
                new QueryParameter("Name", securityKey.Name),
                new QueryParameter("Level", securityKey.Level));
        }

        /// <summary>
        /// Updates an existing record.
        /// </summary>
        public void Update(User user)
        {
            // The check runs only when a new password is supplied, matching the null rule in
            // UPDATE_USER.
            if (user.Password != null)
            {
                ValidatePassword(user.Id, user.Password);
            }

            this.Execute(UPDATE_USER,
                new QueryParameter("Id", user.Id),
                new QueryParameter("FirstName", user.FirstName),
                new QueryParameter("LastName", user.LastName),
                new QueryParameter("AccessLevel", user.AccessLevel),
                new QueryParameter("Password", user.Password),
                new QueryParameter("IsEnabled", user.IsEnabled),
                new QueryParameter("Email", user.Email)
                );
        }

        public override bool Insert(User user)
        {
            var id = 0;

            // Id 0 is passed so that every existing user is compared against the new password.
            ValidatePassword(id, user.Password);

            id = this.Get<int>(INSERT_USER, 
                new QueryParameter("FirstName", user.FirstName),
                new QueryParameter("LastName", user.LastName),
                new QueryParameter("AccessLevel", user.AccessLevel),
                new QueryParameter("Password", user.Password),
                new QueryParameter("IsEnabled", user.IsEnabled),
                new QueryParameter("Email", user.Email)
            );

            user.Id = id;

            // Success is judged only by a positive identity value coming back.
            return id > 0;
        }

        /// <summary>
        /// Returns a user with the specified id.
        /// </summary>
        /// <param name="id">User Id.</param>
        /// <returns>User instance.</returns>
        public User GetUserById(object id)
        {
            return this.Get<User>(GET_BY_ID, QueryParameter.Single("id", id), userRowMapper);
        }

        /// <summary>
        /// Returns maximum access level.
        /// </summary>
        public int GetMaxAccessLevel()
        {
            // An empty table gives a null maximum.
            return Get<int>(GET_MAX_ACCESS_LEVEL);
        }

        /// <summary>
        /// Returns User by email address.
        /// </summary>
        /// <param name="email">Email address to use.</param>
        /// <returns>User instance</returns>
        public User GetUserByEmail(string email)
        {
            return this.Get<User>(GET_BY_EMAIL, QueryParameter.Single("Email", email), userRowMapper);
        }
    }
}

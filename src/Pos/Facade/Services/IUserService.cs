/*
 * User operations: login by username and password, security keys and their levels, checking
 * whether a user is authorized for a named key, saving, finding users by id or email, and the
 * highest access level.
 */
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface IUserService
    {
        User Authenticate(string username, string password);
        IEnumerable<SecurityKey> GetSecurityKeys();
        int GetSecurityLevel(string name);
        bool IsAuthorized(User user, string securityKey);
        void Save(User user);
        void SetSecurityLevel(SecurityKey key);
        User GetUserById(object id);
        IEnumerable<User> GetUsers();
        void Delete(User user);
        int GetMaxAccessLevel();
        User GetUserByEmail(string email);
    }
}

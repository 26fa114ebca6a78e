/*
 * Brings source users into the target and fills context.Users with source-to-target ids for later
 * importers. After validating all users and throwing one ValidationException on any failure, it
 * finds the target's default user (id 1) and lifts its access level to the highest level among the
 * source users. It then matches each source user by full name. Unmatched users are saved as new
 * with a random password; matched ones may take the source email and map to the existing id.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.AfterCleanup)]
    public class UsersImporter : IDataImporter
    {
        private static UserValidator validator = new UserValidator();

        public string DisplayMessage => "Importing users...";

        public void Import(in ImportContext context)
        {
            List<User> users = context.Source.UserService.GetUsers().ToList();

            StringBuilder errors = new StringBuilder();

            foreach (var result in validator.Validate(users))
            {
                errors.AppendLine($"User \"{(result.Data as User).FullName}\": {result.Message}");
            }

            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            var targetUsers = context.Target.UserService.GetUsers();

            var adminUser = GetAdminUserOrThrowException(targetUsers);

            var maxAccessLevel = users.Max(x => x.AccessLevel);

            // Example: a target default user at level 2 and a source maximum of 5 means the
            // default user is saved at level 5. The level is never lowered.
            if (adminUser.AccessLevel < maxAccessLevel)
            {
                adminUser.AccessLevel = maxAccessLevel;

                context.Target.UserService.Save(adminUser);
            }

            foreach (var user in users)
            {
                var existing = targetUsers.FirstOrDefault(x => x.FullName == user.FullName);

                if (existing == null)
                {
                    // Add new
                    var id = user.Id;
                    user.Id = null;
                    // A new user gets a 32-character hex string made from a fresh GUID as its
                    // password, not the source password.
                    user.Password = GetRandomPassword();

                    context.Target.UserService.Save(user);

                    context.Users.Add(id, user.Id);
                }
                else
                {
                    // Update user
                    if (!String.IsNullOrEmpty(user.Email) && existing.Email != user.Email)
                    {
                        // The matched target user takes the source email.
                        existing.Email = user.Email;
                        context.Target.UserService.Save(existing);
                    }

                    context.Users.Add(user.Id, existing.Id);
                }
            }
        }

        private static User GetAdminUserOrThrowException(IEnumerable<User> users)
        {
            try
            {
                // Any exception during the search, whether no user has id 1 or an id fails
                // Int32.Parse, is replaced by one generic exception.
                return users.First(x => Int32.Parse(x.Id?.ToString()) == 1);
            }
            catch
            {
                throw new Exception("Default user does not exists.");
            }
        }

        private static string GetRandomPassword()
        {
            Thread.Sleep(50);
            return Guid.NewGuid().ToString("N");
        }
    }
}

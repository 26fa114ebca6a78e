/*
 * Application-wide operations: named properties, with a default value that can be given when one
 * is read; the account email and the application id; onboarding status; and database backup, reset
 * of products and customers, optimisation and the connection string.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;

namespace Brinevex.Pos.Facade.Services
{
    public interface IApplicationService
    {
        string BackupFileExtension { get; }
        bool AddProperty(ApplicationProperty property);
        string GetAccountEmail();
        Guid GetApplicationId();
        OnboardingStatus GetOnboardingStatus();
        ApplicationProperty GetProperty(string name);
        ApplicationProperty GetProperty(string name, string defaultValue);
        BackupDatabaseResult BackupDatabase(string path = null);
        void ResetDatabase(bool products, bool customers);
        string GetConnectionString();
        void OptimizeDatabase();
    }
}

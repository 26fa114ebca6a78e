using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brinevex.Tests
{
    /// <summary>
    /// Points the application data folder and the SQL Server stand-in at a temporary folder before any test runs.
    /// </summary>
    public static class TestEnvironment
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "brinevex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_FOLDER", Path.Combine(Root, "sqlserver"));
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_SCRIPT", Path.Combine(AppContext.BaseDirectory, "Networking", "Schema.sql"));
        }

        /// <summary>A path for a local database file that does not exist yet.</summary>
        public static string NewDatabaseFile()
        {
            return Path.Combine(Root, Guid.NewGuid().ToString("N") + ".db");
        }
    }
}

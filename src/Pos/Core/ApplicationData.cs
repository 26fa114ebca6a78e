using System;
using System.IO;

namespace Brinevex.Pos.Core
{
    public static class ApplicationData
    {
        /// <summary>
        /// The per-user data folder of the point of sale, below the system's local application data folder.
        /// </summary>
        public static string GetLocalApplicationDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Brinevex", "POS");
        }
    }
}

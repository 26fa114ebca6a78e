/*
 * Connection and housekeeping settings handled through the Configuration<Config> base, with
 * Timeout defaulting to 30.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;

namespace Brinevex.Networking
{
    [ConfigurationAttribute("Config.xml", "Brinevex.Networking", true)]
    public class Config : Configuration<Config>
    {
        public string Server { get; set; }

        public string Database { get; set; }

        public int Timeout { get; set; } = 30;

        /// <summary>
        /// True only when the server and database are non-empty and a cash register is set.
        /// </summary>
        public bool IsConnectionSet => !String.IsNullOrEmpty(this.Server) && !String.IsNullOrEmpty(this.Database) && this.CashRegister != null;

        public CashRegister CashRegister { get; set; }

        public string LastBackupPath { get; set; }

        public DateTime? HideGracePeriodWarningUntil { get; set; }
    }
}

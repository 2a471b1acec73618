/*
 * Auto-update client settings: a check interval, a maintenance window, and notification settings
 * laid out the same way as ServiceNotification.
 */
using Brividor.Management.Shared.Models.ManagedService;
using System;

namespace Brividor.Management.Shared.Models.Settings
{
    public class AutoUpdateClientSettings
    {
        public TimeSpan CheckInterval { get; set; }

        /// <summary>
        /// The window's timezone, start and end are stored as strings, so parsing them is left to
        /// whoever reads these settings.
        /// </summary>
        public String MaintenanceWindowTimezone { get; set; }
        public String MaintenanceWindowStart { get; set; }
        public String MaintenanceWindowEnd { get; set; }

        public EMERGENCY_NOTIF_TYPE Method { get; set; }
        public String PostURL { get; set; }
        public String PostDestination { get; set; }

        public String EmailServer { get; set; }
        public String EmailUsername { get; set; }
        public String EmailPassword { get; set; }
        public String EmailSender { get; set; }
        public String EmailDestination { get; set; }
        public int EmailPort { get; set; }
        public Boolean EmailSSL { get; set; }
    }
}

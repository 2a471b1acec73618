/*
 * Emergency notification settings: a Method value alongside post target, email server and event
 * log fields. ClientConfiguration.EmergencyNotification holds one of these.
 */
using System;
using Brividor.Management.Shared.Models.Enums;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ServiceNotification
    {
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

        public String EventLogSource { get; set; }
        public String EventLogNane { get; set; }
    }
}

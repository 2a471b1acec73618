/*
 * A subsystem configured under a service, with its settings as JSON plus a checksum, and with
 * flags for enabled, always enabled and retired.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ServiceSubsystem
    {
        public int Id { get; set; }
        public int ServiceId { get; set; }
        [Required]
        public string Description { get; set; }
        [Required]
        public string DisplayName { get; set; }
        [Required]
        public string SettingsJson { get; set; }
        /// <summary>
        /// [Required] on this enum never fails validation, since the value can't be null.
        /// </summary>
        [Required]
        public SUBSYSTEM_TYPE Type { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string RouteValue { get; set; }
        public bool Retired  { get;set; }

        public bool Enabled { get; set; }

        public bool AlwaysEnabled { get; set; }

        public Guid SubsystemUniqueId { get;set;}

        public string SettingsCheckSum { get; set; }

        public DateTimeOffset CreationDate { get; set; }
    }
}

/*
 * One recorded state of a subsystem within a service at a timestamp, with an optional-content
 * description.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ServiceSubsystemState
    {
        public int Id { get; set; }
        [Required]
        public int SubsystemId { get; set; }
        [Required]
        public int ServiceId { get; set; }        
        [Required]
        public SUBSYSTEM_STATE State { get; set; }
        [Required]
        public DateTimeOffset Timestamp { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string Description { get; set; }
    }
}

/*
 * Runtime details a managed service reports about itself: host, names, version, install path,
 * user, start and last update times, type and state.
 */
using Brividor.Management.Shared.Models.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ServiceRuntimeInfo
    {
        public int Id { get; set; }        
        /// <summary>
        /// ServiceId has no [Required], so it defaults to 0 when unset.
        /// </summary>
        public int ServiceId { get; set; }
        [Required]
        public String Hostname { get; set; }        
        [Required]
        public String ServiceName { get; set; }       
        [Required]
        public String Version { get; set; }        
        [Required]
        public String InstallPath { get; set; }
        [Required]
        public String Username { get; set; }
        [Required]
        public DateTimeOffset StartTime { get; set; }
        [Required]
        public String Description { get; set; }
        [Required]
        public String DisplayName { get; set; }
        /// <summary>
        /// [Required] on the enum and DateTimeOffset fields always passes because value types can't
        /// be null. Only the string fields are really checked.
        /// </summary>
        [Required]
        public SERVICE_TYPE Type { get; set; }
        [Required]
        public DateTimeOffset LastUpdate { get; set; }      
        public SERVICE_STATE ServiceState { get; set; }
    }
}

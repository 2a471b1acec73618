/*
 * An alert agent's identity and registration data: host, names, agent type, version, client
 * address, route value, unique id and last update time.
 */
using Brividor.Management.Shared.Models.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.Alerting
{
    public class AlertAgent
    {
        public int Id { get; set; }
        [Required]
        public string Hostname { get; set; }
        [Required]
        public string Name { get; set; }
        [Required]
        public string DisplayName { get; set; }
        [Required]
        public AGENT_TYPE AgentType { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// AllowEmptyStrings = true makes a null ClientIP fail validation while an empty string
        /// passes, so the value must be set but may be empty.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string ClientIP { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string RouteValue { get; set; }
        public Guid UniqueId { get; set; }
        public DateTimeOffset LastUpdate { get; set; }
        
    }
}

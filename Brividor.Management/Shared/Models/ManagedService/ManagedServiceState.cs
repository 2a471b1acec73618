/*
 * One recorded state of a managed service at a timestamp, with a description.
 */
using Brividor.Management.Shared.Models.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ManagedServiceState
    {
        public int Id { get; set; }
        [Required]
        public int ServiceId { get; set; }
        [Required]
        public SERVICE_STATE State { get; set; }
        [Required]
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// A null Description fails validation, but an empty one passes.
        /// </summary>
        [Required(AllowEmptyStrings =true)]
        public String Description { get; set; }
    }
}

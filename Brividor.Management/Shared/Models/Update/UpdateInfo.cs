/*
 * An update offered to a service: package, state, download link, version, allowed time window,
 * expiration, and lists of computed and config files.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.Update
{
    public class UpdateInfo
    {
        public int Id { get; set; }

        public int ServiceId { get; set; }
        public int PackageId { get; set; }
        [Required]
        public bool IsActive { get; set; }

        [Required]
        public string State { get; set; }
        [Required]
        public string DownloadLink { get; set; }

        public string Notes { get; set; }
        public DateTimeOffset LastUpdate { get; set; }

        [Required]
        public string Version { get; set; }

        /// <summary>
        /// Both window bounds are nullable, so [Required] rejects null and the window must always
        /// be set.
        /// </summary>
        [Required]
        public TimeSpan? AllowedStartTime { get; set; }
        [Required]
        public TimeSpan? AllowedEndTime { get; set; }
        /// <summary>
        /// [Required] on a non-nullable DateTime always passes.
        /// </summary>
        [Required]
        public DateTime Expiration { get; set; }

        [Required(AllowEmptyStrings =true)]
        public string ComputedFilesList { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string ConfigFilesList { get; set; }
    }
}

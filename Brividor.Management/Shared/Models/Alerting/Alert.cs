/*
 * An alert raised by an agent and keyed by SourceUniqueId, carrying its level, type and state,
 * message text, first and last occurrence with a count, an expiration time, and the silence and
 * resolution details.
 */
using Brividor.Management.Shared.Models.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Shared.Models.Alerting
{
    public class Alert
    {
        public int Id { get; set; }

        /// <summary>
        /// [Required] on a non-nullable value type such as Guid, int or an enum always passes
        /// validation, because the value can never be null.
        /// </summary>
        [Required]
        public Guid SourceUniqueId { get; set; }
        [Required]
        public int AgentId { get; set; }
        [Required]
        public string Title { get; set; }
        [Required]
        public ALERT_LEVEL AlertLevel { get; set; }
        [Required]
        public ALERT_TYPE Type { get; set; }
        public ALERT_STATE State { get; set; }
        public DateTimeOffset FirstOccurance { get; set; }
        [Required]
        public string Message { get; set; }
        public string MessageHtml { get; set; }
        public string DataJson { get; set; }
        public int OccuranceCount { get; set; }
        public DateTimeOffset LastOccurance { get; set; }
        public DateTimeOffset ExpirationTime { get; set; }

        /// <summary>
        /// The silence and resolution groups are plain values, and nothing in this class ties them
        /// to State.
        /// </summary>
        public string SilenceAuthor { get; set; }
        public DateTimeOffset SilencedTime { get; set; }
        public DateTimeOffset ResurectTime { get; set; }

        public string ResolutionAuthor { get; set; }
        public string ResolutionMessage { get; set; }
        public DateTimeOffset ResolutionTime { get; set; }
    }
}

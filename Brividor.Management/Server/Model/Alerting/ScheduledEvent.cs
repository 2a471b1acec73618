/*
 * A scheduled event tied to a product instance by ProductInstanceId, with a start and end time, a
 * title and a description, plus an optional link, author, sent notification and related change id.
 */
using Brividor.Management.Shared.Models.Utils;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brividor.Management.Server.Model.Alerting
{
    public class ScheduledEvent
    {
        public ScheduledEvent()
        {
            // ChangeId starts at CONSTANTS.NO_RELATED_ACC (-404), so an event with no related
            // change holds that sentinel instead of 0.
            ChangeId = CONSTANTS.NO_RELATED_ACC;
        }
        public int Id { get; set; }
        [Required]
        public int ProductInstanceId { get; set; }
        [Required]
        public DateTimeOffset StartTime { get; set; }
        [Required]
        public DateTimeOffset EndTime { get; set; }
        [Required]
        public string Title { get; set; }
        [Required]
        public string Description { get; set; }

        public EventNotification SentNotification { get; set; }
        public String Link { get; set; }
        public string Author { get; set; }
        public int ChangeId { get; set; }
    }
}

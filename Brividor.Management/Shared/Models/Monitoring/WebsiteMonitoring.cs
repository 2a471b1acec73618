/*
 * Website monitoring targets and the latency samples measured for them, with each sample's
 * response time and URL stamped by time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Brividor.Management.Shared.Models.Utils;

namespace Brividor.Management.Shared.Models.Monitoring
{
    public class WebsiteLatency
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        [Required]
        public DateTimeOffset Timestamp { get; set; }
        [Required]
        public int ResponseTime { get; set; }
        [Required]
        public string URL { get; set; }
    }

    public class WebsiteMonitoring
    {        
        public string DisplayName { get; set; }
        public string URL { get; set; }
        public Guid UniqueId { get; set; }

        public string Namespace { get; set; }
        public string Command { get; set; }
        /// <summary>
        /// Type selects HTTP, HTTPS or SQL. Namespace, Command and CertificateFile are stored
        /// alongside it as raw values.
        /// </summary>
        public WebsiteType Type { get; set; }
        public byte[] CertificateFile { get; set; }
    }
}

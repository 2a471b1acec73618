/*
 * A flat view of a managed service for display: id, display name, type, state, host name and
 * version.
 */
using System;
using Brividor.Management.Shared.Models.Enums;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ManagedServiceDisplayInfo
    {
        public int ServiceID { get; set; }
        public String DisplayName { get; set; }
        public SERVICE_TYPE Type { get; set; }
        public SERVICE_STATE state { get; set; }
        public string HostName { get; set; }
        public string Version { get; set; }
    }
}

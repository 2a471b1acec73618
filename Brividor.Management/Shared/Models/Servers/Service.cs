/*
 * A host service record: start mode, state, executable, directory, user, arguments, full path,
 * version, type, unique id, last update time, route value and environment.
 */
using Brividor.Management.Shared.Models.Enums;
using System;

namespace Brividor.Management.Shared.Models.Servers
{
    public class Service
    {
        public int Id { get; set; }
        public int HostId { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }

        public SERVICE_START_MODE StartMode { get; set; }
        public SERVICE_STATE State { get; set; }

        public string Executable { get; set; }
        public string Directory { get; set; }
        public string User { get; set; }
        public string Args { get; set; }
        public string FullPath { get; set; }
        public string Version { get; set; }

        public WIN_SERVICE_TYPE Type { get; set; }
        public Guid UniqueId { get; set; }
        public DateTimeOffset LastUpdate { get; set; }
        public string RouteValue { get; set; }
        public ENVIRONMENT Environment { get; set; }

    }
}

/*
 * A tenant grouping row with lowercase id and text members. Its installation count is kept as a
 * string.
 */
using System;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class TenantGroups
    {
        public int id { get; set; }
        public string text { get; set; }
        public string Url { get; set; }
        public string InstanceName { get; set; }
        public string Environment { get; set; }
        public string noOfInstallation { get; set; }
    }
}

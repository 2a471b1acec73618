/*
 * A tenant view: product instance id, client and instance names, URL and environment.
 */
using Brividor.Management.Shared.Models.Enums;
using System;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class Tenant
    {
        public int ProductInstanceId { get; set; }
        public string ClientName { get; set; }
        public string ProductInstanceName { get; set; }
        public string Url { get; set; }
        public ENVIRONMENT Environment { get; set; }
    }
}

/*
 * Pairs a service's runtime details with a tenant code.
 */
using System;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class RegistrationInfo
    {
        public ServiceRuntimeInfo Runtime { get; set; }
        public String TenantCode { get; set; }
    }
}

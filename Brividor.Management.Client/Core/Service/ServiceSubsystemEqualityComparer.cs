/*
 * Treats two ServiceSubsystem values as equal when both are non-null and share an Id, and hashes
 * by Id alone; null never equals anything, including null.
 */
using System.Collections.Generic;
using Brividor.Management.Shared.Models.ManagedService;

namespace Brividor.Management.Client.Core.Service
{
    internal class ServiceSubsystemEqualityComparer : IEqualityComparer<ServiceSubsystem>
    {
        public bool Equals(ServiceSubsystem x, ServiceSubsystem y)
        {
            return x != null && y != null && x.Id == y.Id;
        }

        public int GetHashCode(ServiceSubsystem obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}

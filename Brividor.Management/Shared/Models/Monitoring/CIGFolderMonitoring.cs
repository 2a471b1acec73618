/*
 * Folder monitoring entries and an equality comparer that decides which entries should be merged.
 */
using Brividor.Management.Shared.Models.Enums;
using System;
using System.Collections.Generic;

namespace Brividor.Management.Shared.Models.Monitoring
{
    public class CIGFolderMonitoringComparer : IEqualityComparer<CIGFolderMonitoring>
    {
        /// <summary>
        /// Determines if two folder monitoring objects should be merged
        /// </summary>
        public bool Equals(CIGFolderMonitoring x, CIGFolderMonitoring y)
        {
            // The six fields are compared case-insensitively through ToLower, so each must be
            // non-null. UniqueId and IsServiceManualStart are ignored, so entries that differ only
            // in those fields count as equal.
            return x.Directory.ToLower() == y.Directory.ToLower() &&
                x.Type.ToLower() == y.Type.ToLower() &&
                x.Hostname.ToLower() == y.Hostname.ToLower() &&
                x.ServiceName.ToLower() == y.ServiceName.ToLower() &&
                x.Instance.ToLower() == y.Instance.ToLower() &&
                x.EnvID.ToLower() == y.EnvID.ToLower();                
        }

        public int GetHashCode(CIGFolderMonitoring obj)
        {
            // The hash uses the same six lowered fields, so entries the comparer calls equal
            // always hash alike. The concatenation order differs from Equals, but that does not
            // change the result.
            return (obj.Type.ToLower() + obj.EnvID.ToLower() + obj.Instance.ToLower() + obj.ServiceName.ToLower()
                + obj.Hostname.ToLower() + obj.Directory.ToLower()).GetHashCode();
        }
    }

    public class CIGFolderMonitoring
    {

        public Guid UniqueId { get; set; }
        public string Directory { get; set; }
        public string Type { get; set; }
        public string Hostname { get; set; }
        public string ServiceName { get; set; }
        public string Instance { get; set; }
        public string EnvID { get; set; }
        public bool IsServiceManualStart { get; set; }
    }
}

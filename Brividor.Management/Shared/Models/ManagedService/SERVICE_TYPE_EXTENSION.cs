/*
 * Static lookups keyed by SERVICE_TYPE. They are plain static methods rather than extension
 * methods, so they are called on the class. UseDefaultSubsystem is true for exactly two types,
 * DEV_SUBSYSTEM and ATLAS_PRINT. AllowedSubsystem lists the subsystem types each of five service
 * types may host.
 */
using Brividor.Management.Shared.Models.Enums;
using System.Collections.Generic;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public static class SERVICE_TYPE_EXTENSION
    {
        public static bool UseDefaultSubsystem(SERVICE_TYPE type)
        {
            switch (type)
            {
                case SERVICE_TYPE.DEV_SUBSYSTEM: return true;
                case SERVICE_TYPE.ATLAS_PRINT: return true;
                default: return false;
            }
        }

        public static List<SUBSYSTEM_TYPE> AllowedSubsystem(SERVICE_TYPE type)
        {
            // A new list is built on every call, so callers may change it freely. Types without a
            // case, including any not listed below, get an empty list.
            var allowed = new List<SUBSYSTEM_TYPE>();
            switch(type)
            {
                // Each listed service type includes SERVICE_UPDATE. For example, FILE_MONITORING
                // yields three entries and the other four yield two.
                case SERVICE_TYPE.DEV_SUBSYSTEM:
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_GENERIC);
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_UPDATE);
                    break;
                case SERVICE_TYPE.FILE_MONITORING:
                    allowed.Add(SUBSYSTEM_TYPE.FILEMONITOR_ERRORS);
                    allowed.Add(SUBSYSTEM_TYPE.FILEMONITOR_THRESHOLD);
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_UPDATE);
                    break;
                case SERVICE_TYPE.WEBMONITORING:
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_UPDATE);
                    allowed.Add(SUBSYSTEM_TYPE.WEBMONITOR);
                    break;                
                case SERVICE_TYPE.ATLASCONNECT_5:
                    allowed.Add(SUBSYSTEM_TYPE.AC_SHUTTLE);
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_UPDATE);
                    break;
                case SERVICE_TYPE.ATLAS_PRINT:
                    allowed.Add(SUBSYSTEM_TYPE.SERVICE_UPDATE);
                    allowed.Add(SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER);
                    break;
                default:
                    break;
            }
            return allowed;
        }
    }
}

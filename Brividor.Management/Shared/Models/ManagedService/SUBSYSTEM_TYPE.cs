/*
 * Subsystem kinds, listed out of numeric order; values 5 to 10 and 12 to 14 have no name.
 */
namespace Brividor.Management.Shared.Models.ManagedService
{
    public enum SUBSYSTEM_TYPE
    {
        UNKNOWN = 0,
        SERVICE_GENERIC = 1,
        SERVICE_UPDATE = 11,
        FILEMONITOR_ERRORS = 3,
        FILEMONITOR_THRESHOLD = 4,
        AC_SHUTTLE = 2,
        WEBMONITOR = 15,
        ATLASPRINTSERVICE_LISTENER = 16
    }
}

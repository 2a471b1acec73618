/*
 * Kinds of reporting agent; value 9 has no name, so REPORT_AGENT is 10.
 */
namespace Brividor.Management.Shared.Models.Alerting
{
    public enum AGENT_TYPE
    {
        UNKNOWN = 0,

        CIG_CENTER = 1,
        WEB_MONITOR = 2,
        INFO_CENTER = 3,
        DISK_MONITOR = 4,
        GENERIC = 5,
        FILE_MONITOR = 6,
        SERVICE_MONITOR = 7,
        SUPPORT_MONITOR = 8,
        REPORT_AGENT = 10
    }
}

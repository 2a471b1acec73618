/*
 * Channels for emergency notifications; UNKNOWN (0) is the default.
 */
namespace Brividor.Management.Shared.Models.ManagedService
{
    public enum EMERGENCY_NOTIF_TYPE
    {
        UNKNOWN = 0,
        EMAIL = 1,
        POST = 2,
        EMAIL_RELAY = 3
    }
}

/*
 * Alert lifecycle states: active, silenced or resolved, numbered 0 to 2.
 */
namespace Brividor.Management.Shared.Models.Alerting
{
    public enum ALERT_STATE
    {
        ACTIVE = 0,
        SILENCED = 1,
        RESOLVED = 2,
    }
}

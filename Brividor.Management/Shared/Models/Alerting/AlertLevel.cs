/*
 * Alert severities from DEBUG (1) to CRITICAL (5), with a mapping to colour names for display.
 */
namespace Brividor.Management.Shared.Models.Alerting
{
    public enum ALERT_LEVEL
    {
        UNKNOWN = 0,
        DEBUG = 1,
        INFORMATION = 2,
        WARNING = 3,
        ERROR = 4,
        CRITICAL = 5, 
    }

    public static class AlertLevelExtension
    {
        /// <summary>
        /// DEBUG and UNKNOWN both fall to the default "blue", as does any out-of-range integer cast
        /// to the enum.
        /// </summary>
        public static string GetAlertClass(this ALERT_LEVEL level)
        {
            switch (level)
            {
                case ALERT_LEVEL.CRITICAL:
                    return "crimson";

                case ALERT_LEVEL.ERROR:
                    return "red";

                case ALERT_LEVEL.WARNING:
                    return "orange";

                case ALERT_LEVEL.INFORMATION:
                    return "green";

                default:
                    return "blue";
            }
        }
    }
}

namespace Brividor.Management.Shared.Models.ManagedService
{
    /// <summary>
    /// Members are listed out of numeric order.
    /// </summary>
    public enum SUBSYSTEM_STATE
    {
        UNKNOWN = 0,
        STOPPED = 2,
        UNRESPONSIVE = 6,
        START_PENDING = 4,
        TROUBLED = 5,
        RUNNING = 1,
        STOP_PENDING = 7,
        ERROR = 3
    }
}

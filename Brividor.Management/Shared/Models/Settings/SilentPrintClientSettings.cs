/*
 * Print client settings: a heartbeat interval and a port number.
 */
using System;

namespace Brividor.Management.Shared.Models.Settings
{
    public class SilentPrintClientSettings
    {
        public TimeSpan HeartBeatInterval { get; set; }
        public Int32 PortNumber { get; set; }
    }
}

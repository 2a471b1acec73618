/*
 * Flag set of notification triggers; START | END (3) means both.
 */
using System;

namespace Brividor.Management.Server.Model.Alerting
{
    [Flags]
    public enum EventNotification
    {
        NONE = 0,
        START = 1,
        END = 2
    }
}

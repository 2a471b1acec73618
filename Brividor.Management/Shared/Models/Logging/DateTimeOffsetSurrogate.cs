/*
 * Wraps a DateTimeOffset as a string, with implicit conversions both ways so either type can be
 * assigned to the other.
 */
using System;

namespace Brividor.Management.Shared.Models.Logging
{
    public class DateTimeOffsetSurrogate {
        public string DateTimeString { get; set; }
        public static implicit operator DateTimeOffsetSurrogate(DateTimeOffset value)
        {
            // The round-trip "o" format keeps the offset and the full fractional seconds, so Parse
            // restores the same instant and offset.
            return new DateTimeOffsetSurrogate { DateTimeString = value.ToString("o") };
        }
        public static implicit operator DateTimeOffset(DateTimeOffsetSurrogate value)
        {
            return DateTimeOffset.Parse(value.DateTimeString);
        }
    }
}

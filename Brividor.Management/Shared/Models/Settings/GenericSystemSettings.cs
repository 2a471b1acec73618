/*
 * A placeholder settings shape with one field each of string, int, double, DateTime and TimeSpan.
 */
using System;

namespace Brividor.Management.Shared.Models.Settings
{
    public class GenericSystemSettings
    {
        public string SomeConfiguration { get; set; }
        public int SomeNumberConfiguration { get; set; }
        public double SomeOtherNumberConfiguration { get; set; }

        public DateTime SomeDateTimeConfiguration { get; set; }
        public TimeSpan SomeTimespanConfiguration { get; set; }

    }
}

/*
 * Checks MaintenanceWindowService for a window that spans midnight and for one within a single
 * day. Times just before, inside and after the window are built from CurrentStart and CurrentEnd,
 * so the checks hold whatever the current clock time is. The last test shows that equal start and
 * end times, and a time given in UTC, are rejected with ArgumentException.
 */
using System;
using Brividor.Management.Client.Core.Service;
using Xunit;

namespace ATLASPrintService.Tests
{
    public class MaintenanceWindowServiceTests
    {
        [Fact]
        public void WindowAcrossMidnightOverlapsTheDayAndPlacesTimesBeforeWithinAfter()
        {
            // From 22:00 to 02:00 crosses midnight, so DayOverlap is set and the length is 2 h
            // before midnight plus 2 h after, 4 hours.
            var window = new MaintenanceWindowService("22:00", "02:00", TimeZoneInfo.Local);

            Assert.True(window.DayOverlap);
            Assert.Equal(TimeSpan.FromHours(4), window.Duration);
            // The end is placed on the day after the start rather than before it.
            Assert.Equal(window.CurrentStart.AddHours(4), window.CurrentEnd);

            DateTime inside = window.CurrentStart.AddMinutes(30);
            Assert.True(window.IsWithinMaintenanceWindow(inside));
            Assert.False(window.IsBeforeMaintenanceWindow(inside));
            // 30 minutes into a 240-minute window leaves 240 − 30 = 210 minutes.
            Assert.Equal(TimeSpan.FromMinutes(210), window.TimeLeftInMaitenanceWindow(inside));

            DateTime before = window.CurrentStart.AddMinutes(-30);
            Assert.True(window.IsBeforeMaintenanceWindow(before));
            Assert.False(window.IsWithinMaintenanceWindow(before));
            Assert.Equal(TimeSpan.FromMinutes(30), window.TimeLeftBeforeMaintenanceWindow(before));

            DateTime after = window.CurrentEnd.AddMinutes(1);
            Assert.True(window.IsAfterMaintenanceWindow(after));
            // Outside the window the time left is reported as TimeSpan.MinValue rather than a
            // negative span.
            Assert.Equal(TimeSpan.MinValue, window.TimeLeftInMaitenanceWindow(after));
        }

        [Fact]
        public void SameDayWindowAndInvalidInputs()
        {
            var window = new MaintenanceWindowService("01:00", "03:30", TimeZoneInfo.Local);
            Assert.False(window.DayOverlap);
            // A window that does not cross midnight starts on today's date, here today at 01:00;
            // 01:00 to 03:30 gives 150 minutes.
            Assert.Equal(DateTime.Now.Date.AddHours(1), window.CurrentStart);
            Assert.Equal(TimeSpan.FromMinutes(150), window.Duration);

            Assert.Throws<ArgumentException>(() => new MaintenanceWindowService("05:00", "05:00", TimeZoneInfo.Local));
            // The window was built for the local zone, so a UTC DateTime is rejected.
            Assert.Throws<ArgumentException>(() => window.IsWithinMaintenanceWindow(DateTime.UtcNow));
        }
    }
}

/*
 * Models a daily maintenance window, given as start and end times of day in a chosen time zone,
 * and answers whether a local moment falls before, inside or after it. The constructor parses the
 * times, computes Duration, and fixes CurrentStart and CurrentEnd to the occurrence that is
 * relevant at construction. The query methods convert their argument into the same zone and
 * compare it against those fixed bounds, so the window does not roll forward to later days.
 */
using System;

namespace Brividor.Management.Client.Core.Service
{
	public class MaintenanceWindowService
	{
		public bool DayOverlap { get; set; }
		public TimeZoneInfo Timezone { get; private set; }

		public TimeSpan StartTime { get; private set; }
		public TimeSpan EndTime { get; private set; }
		public TimeSpan Duration { get; private set; }

		public DateTime CurrentStart { get; private set; }
		public DateTime CurrentEnd { get; private set; }

		/// <summary>
		/// Times use TimeSpan.Parse format such as "22:00", and identical start and end times are
		/// rejected.
		/// </summary>
		public MaintenanceWindowService(string startTime, string endTime, TimeZoneInfo timezone)
		{
			// Validate
			if (String.IsNullOrWhiteSpace(startTime))
				throw new ArgumentNullException("startTime");

			if (String.IsNullOrWhiteSpace(endTime))
				throw new ArgumentNullException("endTime");

			if (timezone == null)
				throw new ArgumentNullException("timezone");

			// Parse the start/end
			StartTime = TimeSpan.Parse(startTime);
			EndTime = TimeSpan.Parse(endTime);
			Timezone = timezone;

			// Validate 
			if (EndTime == StartTime)
				throw new ArgumentException("Start and End time are identical");

			// Calculate the duration
			var now = TimeZoneInfo.ConvertTime(DateTime.Now, Timezone);

			// An end earlier than the start means the window crosses midnight. For 22:00 to 02:00,
			// Duration is 24h − 22h + 2h = 4h.
			if (EndTime < StartTime)
			{
				DayOverlap = true;
				Duration = TimeSpan.FromHours(24) - StartTime + EndTime;

				// For a 22:00–02:00 window at 03:00, the window is tonight's and ends tomorrow at
				// 02:00. At 01:00, it is the one that began yesterday at 22:00 and ends today.
				if (now.TimeOfDay > EndTime)
				{
					CurrentStart = now.Date.Add(StartTime);
					CurrentEnd = now.Date.AddDays(1.0).Add(EndTime);
				}
				else
				{
					CurrentStart = now.Date.AddDays(-1.0).Add(StartTime);
					CurrentEnd = now.Date.Add(EndTime);
				}
			}
			else
			{
				DayOverlap = false;
				Duration = EndTime - StartTime;
				CurrentStart = now.Date.Add(StartTime);
				CurrentEnd = now.Date.Add(EndTime);
			}

			if (Duration > TimeSpan.FromHours(24))
				throw new ArgumentException("Maintenance Window duration > 24 Hours");
		}

		// Methods

		public TimeSpan TimeLeftBeforeMaintenanceWindow(DateTime remote_time)
		{
			// Only Local-kind times are accepted, so ConvertTime has a defined source zone.
			if (remote_time.Kind != DateTimeKind.Local)
				throw new ArgumentException("DateTime must be Local");

			var remote = TimeZoneInfo.ConvertTime(remote_time, Timezone);

			if (remote < CurrentStart)
			{
				return CurrentStart - remote;
			}
			else
			{
				// MaxValue signals that the start has already been reached or passed.
				return TimeSpan.MaxValue;
			}
		}

		public TimeSpan TimeLeftInMaitenanceWindow(DateTime remote_time)
		{
			if (remote_time.Kind != DateTimeKind.Local)
				throw new ArgumentException("DateTime must be Local");

			var remote = TimeZoneInfo.ConvertTime(remote_time, Timezone);

			// The bounds are exclusive: a time exactly at CurrentStart or CurrentEnd counts as
			// outside, and MinValue is returned.
			if (remote > CurrentStart && remote < CurrentEnd)
			{
				return CurrentEnd - remote;
			}
			else
			{
				return TimeSpan.MinValue;
			}
		}

		public bool IsWithinMaintenanceWindow(DateTime remote_time)
		{
			if (remote_time.Kind != DateTimeKind.Local)
				throw new ArgumentException("DateTime must be Local");

			var remote = TimeZoneInfo.ConvertTime(remote_time, Timezone);

			// Uses the same exclusive bounds as TimeLeftInMaitenanceWindow.
			if (remote > CurrentStart && remote < CurrentEnd)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool IsBeforeMaintenanceWindow(DateTime remote_time)
		{
			if (remote_time.Kind != DateTimeKind.Local)
				throw new ArgumentException("DateTime must be Local");

			var remote = TimeZoneInfo.ConvertTime(remote_time, Timezone);
			if (remote < CurrentStart)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool IsAfterMaintenanceWindow(DateTime remote_time)
		{
			if (remote_time.Kind != DateTimeKind.Local)
				throw new ArgumentException("DateTime must be Local");

			var remote = TimeZoneInfo.ConvertTime(remote_time, Timezone);
			if (remote > CurrentEnd)
			{
				return true;
			}
			else
			{
				return false;
			}
		}



	}
}

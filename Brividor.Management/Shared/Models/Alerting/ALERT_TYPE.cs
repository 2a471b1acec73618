/*
 * Alert categories, plus extension methods that classify them through fixed switch tables. Each
 * predicate returns true only for the members it lists and false for every other member. The three
 * file alert kinds (threshold, archive, processing) pair with aggregate kinds. RelatedAggregate,
 * IsAggregable and IsAggregate all encode that pairing, so adding a new pair means updating all
 * three. DefaultSilence and DefaultExpiration supply time spans.
 */
using System;

namespace Brividor.Management.Shared.Models.Alerting
{
    /// <summary>
    /// Values 3 and 11 have no name, so the integers 3 or 11 cast to this enum give unnamed values,
    /// and every switch below sends those to its default branch.
    /// </summary>
    public enum ALERT_TYPE
    {
        GENERIC = 0,
        SHUTTLE = 1,
        SERVICE = 2,
        WEB_MONITOR = 4,
        FILE_THRESHOLD = 5,
        FILE_ARCHIVE = 6,
        SERVER_BITLOCKER = 7,
        SERVER_GENERIC = 8,
        SERVER_UNRESPONSIVE = 9,
        UNKNOWN = 10,
        WEB_LATENCY = 12,
        FILE_THRESHOLD_AGGREGATE = 13,
        FILE_ARCHIVE_AGGREGATE = 14,
        FILE_PROCESSING = 15,
        FILE_PROCESSING_AGGREGATE = 16,
        SERVICE_SHUTTLE_LOG = 17,
    }

    public static class AlertTypeExtension
    {
        /// <summary>
        /// Only SERVER_BITLOCKER is administrator-only.
        /// </summary>
        public static bool IsAdministratorOnly(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.SERVER_BITLOCKER:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// For example, FILE_ARCHIVE gives FILE_ARCHIVE_AGGREGATE, while SERVICE or an aggregate
        /// kind gives UNKNOWN. IsAggregable is true for exactly the inputs that map to something
        /// other than UNKNOWN, so test it first to tell a real mapping from the fallback.
        /// </summary>
        public static ALERT_TYPE RelatedAggregate(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.FILE_THRESHOLD:
                    return ALERT_TYPE.FILE_THRESHOLD_AGGREGATE;

                case ALERT_TYPE.FILE_ARCHIVE:
                    return ALERT_TYPE.FILE_ARCHIVE_AGGREGATE;

                case ALERT_TYPE.FILE_PROCESSING:
                    return ALERT_TYPE.FILE_PROCESSING_AGGREGATE;

                default:
                    return ALERT_TYPE.UNKNOWN;
            }
        }

        public static bool IsAggregable(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.FILE_ARCHIVE:
                case ALERT_TYPE.FILE_THRESHOLD:
                case ALERT_TYPE.FILE_PROCESSING:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for exactly the three results RelatedAggregate can return other than UNKNOWN.
        /// </summary>
        public static bool IsAggregate(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.FILE_THRESHOLD_AGGREGATE:
                case ALERT_TYPE.FILE_ARCHIVE_AGGREGATE:
                case ALERT_TYPE.FILE_PROCESSING_AGGREGATE:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsEscalationEditable(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.SERVICE:
                case ALERT_TYPE.WEB_MONITOR:
                case ALERT_TYPE.SERVER_UNRESPONSIVE:
                case ALERT_TYPE.FILE_THRESHOLD_AGGREGATE:
                case ALERT_TYPE.FILE_ARCHIVE_AGGREGATE:
                case ALERT_TYPE.FILE_PROCESSING_AGGREGATE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same set as IsEscalationEditable plus SERVER_BITLOCKER, so BitLocker alerts escalate but
        /// are not editable. Plain file kinds are absent here; only their aggregates escalate.
        /// </summary>
        public static bool IsEscalationEnabled(this ALERT_TYPE type)
        {
            switch(type)
            {
                case ALERT_TYPE.SERVICE:
                case ALERT_TYPE.WEB_MONITOR:
                case ALERT_TYPE.SERVER_UNRESPONSIVE:
                case ALERT_TYPE.SERVER_BITLOCKER:
                case ALERT_TYPE.FILE_THRESHOLD_AGGREGATE:
                case ALERT_TYPE.FILE_ARCHIVE_AGGREGATE:
                case ALERT_TYPE.FILE_PROCESSING_AGGREGATE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists the plain file kinds rather than their aggregates, the reverse of the escalation
        /// tables.
        /// </summary>
        public static bool IsDashboardVisible(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.SERVICE:
                case ALERT_TYPE.WEB_MONITOR:
                case ALERT_TYPE.FILE_THRESHOLD:
                case ALERT_TYPE.FILE_ARCHIVE:
                case ALERT_TYPE.FILE_PROCESSING:
                case ALERT_TYPE.SERVER_UNRESPONSIVE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// UNKNOWN returns true here, unlike in every other predicate in this class.
        /// </summary>
        public static bool IsSystemAlert(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.WEB_MONITOR:
                case ALERT_TYPE.SERVER_BITLOCKER:
                case ALERT_TYPE.SERVER_GENERIC:
                case ALERT_TYPE.SERVER_UNRESPONSIVE:
                case ALERT_TYPE.UNKNOWN:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The result depends only on the local weekday read from DateTime.Now at call time.
        /// Saturday or Sunday give 12 hours and any other day gives 4, so calls made either side of
        /// midnight can differ.
        /// </summary>
        public static TimeSpan DefaultSilence(this ALERT_TYPE type)
        {
            if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday || DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
            {
                return TimeSpan.FromHours(12);
            }
            else
            {
                return TimeSpan.FromHours(4);
            }
        }

        /// <summary>
        /// For example, WEB_LATENCY gives 15 minutes and FILE_ARCHIVE gives 20 minutes. The
        /// aggregate kinds, SERVICE_SHUTTLE_LOG and UNKNOWN are not listed, so they fall to the
        /// 3-hour default.
        /// </summary>
        public static TimeSpan DefaultExpiration(this ALERT_TYPE type)
        {
            switch (type)
            {
                case ALERT_TYPE.GENERIC:
                    return TimeSpan.FromHours(3);
                case ALERT_TYPE.SERVER_BITLOCKER:
                    return TimeSpan.FromHours(24);
                case ALERT_TYPE.WEB_MONITOR:
                case ALERT_TYPE.WEB_LATENCY:
                    return TimeSpan.FromMinutes(15);
                case ALERT_TYPE.SHUTTLE:
                case ALERT_TYPE.FILE_THRESHOLD:
                case ALERT_TYPE.FILE_ARCHIVE:
                case ALERT_TYPE.FILE_PROCESSING:
                    return TimeSpan.FromMinutes(20);
                case ALERT_TYPE.SERVICE:
                case ALERT_TYPE.SERVER_UNRESPONSIVE:
                    return TimeSpan.FromMinutes(15);
                default:
                    return TimeSpan.FromHours(3);
            }
        }
    }
}

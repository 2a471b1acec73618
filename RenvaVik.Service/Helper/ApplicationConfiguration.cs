/*
 * Exposes four appSettings values as strings. The section is refreshed from disk before every
 * read, so values saved by the service at start-up, or edited while it runs, are returned.
 * Convert.ToString passes a string through unchanged, so a missing key still yields null.
 */
using System;
using System.Configuration;

namespace RenvaVik.Service.Helper
{
    public static class ApplicationConfiguration
    {
        /// <summary>
        /// SilentPrintSubSystem appends this value to its loopback URL to build the listener
        /// endpoint.
        /// </summary>
        public static string ListenerPort
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("ListenerPort"));
            }
        }

        public static string APP_SERVICE_MGMT_URL
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("APP_SERVICE_MGMT_URL"));
            }
        }

        public static string APP_SERVICE_AUTH_URL
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("APP_SERVICE_AUTH_URL"));
            }
        }

        public static string TenantURL
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("TenantURL"));
            }
        }
    }
}

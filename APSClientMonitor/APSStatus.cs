using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using RenvaVik.Common.Models;

namespace APSClientMonitor
{
    /// <summary>
    /// Reads the state of the print service installed beside the monitor and shows it in the tray.
    /// </summary>
    internal class APSStatus : IAPSStatus
    {
        public string GetAPSStatus(string processName, NotifyIcon notifyIcon)
        {
            // Running needs a successful IsAlive answer; a process that exists but does not answer
            // is Not responding; no process at all is Stopped.
            string status = checkPrintService() ? "Running" : serviceIsRunning(processName) ? "Not responding" : "Stopped";
            ChangeTrayIcon(status, notifyIcon);
            return status;
        }

        public bool serviceIsRunning(string ServiceName)
        {
            return Process.GetProcessesByName(ServiceName).Length > 0;
        }

        public bool checkPrintService()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = new TimeSpan(0, 0, 15);
                    HttpResponseMessage response = httpClient.GetAsync("http://127.0.0.1:" + GetApsPort() + "/api/print/IsAlive").Result;
                    // Both the HTTP status and the isSuccessfull flag in the JSON body must be
                    // true; an unreachable port or the 15-second timeout throws instead, which the
                    // catch turns into false.
                    return response.IsSuccessStatusCode && JsonConvert.DeserializeObject<Response<string>>(response.Content.ReadAsStringAsync().Result).isSuccessfull;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ChangeTrayIcon(string status, NotifyIcon notifyIcon)
        {
            notifyIcon.Icon = status == "Running" ? SystemIcons.Information : SystemIcons.Error;
            notifyIcon.Text = "ATLAS Print Service: " + status;
        }

        /// <summary>
        /// The ListenerPort of the service's own configuration file, beside the monitor.
        /// </summary>
        public string GetApsPort()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATLASPrintService.exe.config") };
            // When ListenerPort is absent, Settings returns null and .Value throws;
            // checkPrintService catches that and reports false.
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings["ListenerPort"].Value;
        }
    }
}

/*
 * Runs a subsystem that periodically triggers an agent update through PowerShell and reports its
 * state to the management server. PrepareAsync must run first: it checks the subsystem type,
 * parses the update settings from the subsystem's JSON and copies the notification part into
 * config.EmergencyNotification, logging both with the email password masked. ExecuteAsync then
 * loops until canceled, each round launching a WMI Update call without waiting for it, posting a
 * RUNNING state and waiting the configured interval.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brividor.Management.Client.Core.Service;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brividor.Management.Client.Core.Subsystem
{
    public class AutoUpdateSubsystemAsync : ISubsystemImplementationAsync
    {
        ILogger _logger;
        ServiceSubsystem _subsystem;
        ClientConfiguration _config;
        InstrumentationHost _instrumentation;
        AutoUpdateClientSettings _updateConfig;

        public async Task PrepareAsync(InstrumentationHost instrumentation, ClientConfiguration config, ServiceSubsystem subsystem, CancellationToken token, ILogger logger)
        {
            if (instrumentation == null)
                throw new ArgumentNullException(nameof(instrumentation));

            if (subsystem == null)
                throw new ArgumentNullException(nameof(subsystem));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // Any type other than SERVICE_UPDATE throws before any field is set.
            if (subsystem.Type != SUBSYSTEM_TYPE.SERVICE_UPDATE)
                throw new ArgumentException("Invalid Subsystem type");

            _logger = logger;

            _logger.Verbose($"Prepare {subsystem.Type} subsystem {subsystem.Name} (Id: {subsystem.Id})");

            _subsystem = subsystem;
            _instrumentation = instrumentation;
            _config = config;

            _logger.Verbose("Parse subsystem config.");

            _updateConfig = JsonConvert.DeserializeObject<AutoUpdateClientSettings>(_subsystem.SettingsJson);

            // SettingsJson is parsed again into a separate JObject, so masking the password
            // changes only the logged copy.
            _logger.LogMessage($"AtlasPrintService AutoUpdate Config from server :{maskPassword(JObject.Parse(_subsystem.SettingsJson))}", LogCategory.VERBOSE);

            // Null strings from the settings become empty strings, and an EmailPort of 0 becomes
            // 25 while 587 stays 587.
            config.EmergencyNotification = new ServiceNotification()
            {
                EmailDestination = _updateConfig.EmailDestination ?? "",

                EmailPassword = _updateConfig.EmailPassword ?? "",
                EmailPort = _updateConfig.EmailPort == 0 ? 25 : _updateConfig.EmailPort,
                EmailSender = _updateConfig.EmailSender ?? "",
                EmailServer = _updateConfig.EmailServer ?? "",
                EmailSSL = _updateConfig.EmailSSL,
                EmailUsername = _updateConfig.EmailUsername ?? "",
                Method = _updateConfig.Method,
                PostDestination = _updateConfig.PostDestination ?? "",
                PostURL = _updateConfig.PostURL ?? ""
            };

            _logger.LogMessage($"Auto Update Emergency Notification config : {maskPassword(JObject.FromObject(config.EmergencyNotification))}", LogCategory.VERBOSE);

            // FindSystemTimeZoneById throws for an unknown id, so a bad MaintenanceWindowTimezone
            // fails PrepareAsync rather than the first loop round.
            TimeZoneInfo timezone = TimeZoneInfo.FindSystemTimeZoneById(_updateConfig.MaintenanceWindowTimezone);

            // Wait a little until everything is initialized
            await Task.Delay(10);

        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            _logger.LogMessage($"Execute {_subsystem.Type} subsystem {_subsystem.Name} (Id: {_subsystem.Id})", LogCategory.VERBOSE);

            // Relies on PrepareAsync having set the fields; each round re-resolves the timezone
            // and rebuilds the window, which the log lines below read.
            while (!token.IsCancellationRequested)
            {
                MaintenanceWindowService mw = new MaintenanceWindowService(_updateConfig.MaintenanceWindowStart, _updateConfig.MaintenanceWindowEnd, TimeZoneInfo.FindSystemTimeZoneById(_updateConfig.MaintenanceWindowTimezone));

                _logger.Verbose($"Verify maintenance window {_updateConfig.MaintenanceWindowStart} to {_updateConfig.MaintenanceWindowEnd}, current time: {DateTime.Now}");

                _logger.Warning($"Start autoupdate check (Time left in MW: {mw.TimeLeftInMaitenanceWindow(DateTime.Now)})");

                // The agent name sits inside both the WMI single-quoted key and the PowerShell
                // double-quoted string, hence the two-layer escaping.
                string command = $"Invoke-WmiMethod -Name \"Update\" -Path \"Win32_Agent.Name='{escapeAgentName(_instrumentation.AgentInfo.Name)}'\"  -Namespace \"root\\NordaDex\\AtlasAgent\"";

                // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces, so the command's quotes need no escaping on the process command line.
                string args = $"-ExecutionPolicy Bypass -NonInteractive -NoLogo -NoProfile -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(command))}";

                _logger.LogMessage($"Execute {command}", LogCategory.VERBOSE);

                // Fire and forget: the process is not awaited, and its exit code is never checked.
                // Without the await the next check is not held back by a slow update.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = "Powershell",
                    Arguments = args
                })?.Dispose();

                // Set the state back to check for updates
                updateSubsystemState(SUBSYSTEM_STATE.RUNNING, "Checking Updates");

                // Cancellation during this delay throws TaskCanceledException out of ExecuteAsync
                // instead of returning normally.
                await Task.Delay(_updateConfig.CheckInterval, token);
            }
        }

        /// <summary>
        /// Escapes first for the WMI key, doubling backslashes and prefixing single quotes with a
        /// backslash, then for PowerShell, doubling backticks before adding new ones for quotes and
        /// dollar signs so those are not doubled again; for example ab'c$ becomes ab\'c`$, and null
        /// is returned as is.
        /// </summary>
        private static string escapeAgentName(string name)
        {
            if (name == null)
                return name;

            string wmiEscaped = name.Replace("\\", "\\\\").Replace("'", "\\'");

            return wmiEscaped.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }

        /// <summary>
        /// Replaces each top-level property named EmailPassword, in any letter case, with three
        /// asterisks and returns compact JSON; nested objects are not searched and the passed
        /// JObject is changed in place.
        /// </summary>
        private static string maskPassword(JObject json)
        {
            foreach (JProperty property in json.Properties())
            {
                if (string.Equals(property.Name, "EmailPassword", StringComparison.OrdinalIgnoreCase))
                    property.Value = "***";
            }

            return json.ToString(Formatting.None);
        }

        private void updateSubsystemState(SUBSYSTEM_STATE sub_state, string description = "", bool throwOnError = false)
        {
            // Without credentials the state update is skipped without logging.
            if (_config.Credentials == null)
                return;

            try
            {
                _logger.LogMessage($"Update subsystem state: {sub_state}", LogCategory.VERBOSE);
                using (var client = new ManagedServiceClient(_config, _logger))
                {
                    ServiceSubsystemState state = new ServiceSubsystemState()
                    {
                        Description = description ?? "",
                        Timestamp = DateTimeOffset.Now,
                        ServiceId = _subsystem.ServiceId,
                        SubsystemId = _subsystem.Id,
                        State = sub_state
                    };

                    client.PostServiceSubsystemState(state);
                }
            }
            catch (Exception ex)
            {
                // ExecuteAsync uses the default, so a failed post is only logged and the loop
                // continues.
                if (throwOnError)
                    throw;

                _logger.Error(ex, "Failled to notify server of subsystem update.");

            }

        }

        /// <summary>
        /// Holds nothing to release, since each client is created and disposed inside
        /// updateSubsystemState.
        /// </summary>
        public void Dispose()
        {

        }
    }
}

/*
 * Reports one subsystem's state to the management server, either on demand or from a background
 * loop that resends the latest state at a fixed interval. SetAutoPulseStatus stores the state and
 * description under myLock and posts them at once, and the loop reads the same pair under the same
 * lock. StartAutoPulse stops any earlier loop before linking a fresh cancellation source to the
 * caller's token, and Dispose stops the loop before disposing the client this instance owns. A
 * static method posts service-level state with its own short-lived client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;

namespace Brividor.Management.Client.Core.Service
{
    public class HeartbeatService : IDisposable
    {
        ILogger _logger;

        /// <summary>
        /// Guards the pulse state pair, and is held for the whole network post in the loop, so
        /// SetAutoPulseStatus waits while a pulse is being sent.
        /// </summary>
        private Object myLock;

        Task _autoPulseTask = null;
        ClientConfiguration _config;
        ServiceSubsystem _subsystem;
        ManagedServiceClient _client;

        CancellationTokenSource _tks;
        /// <summary>
        /// Until SetAutoPulseStatus runs, the loop sends the enum's default value and a null
        /// description, which SendHeartBeat posts as an empty string.
        /// </summary>
        SUBSYSTEM_STATE _current_pulse_state;
        string _current_pulse_description;

        public HeartbeatService(ClientConfiguration config, ServiceSubsystem subsystem, ILogger logger)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (subsystem == null)
                throw new ArgumentNullException(nameof(subsystem));

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            _logger = logger;

            _config = config;
            _subsystem = subsystem;

            this.myLock = new Object();

            // Owned by this instance and reused for every heartbeat until Dispose releases it.
            _client = new ManagedServiceClient(_config, _logger);

            _logger.LogMessage($"Heart beat starting for subsystem {subsystem.Name}", LogCategory.VERBOSE);
        }

        /// <summary>
        /// Errors are logged and swallowed unless throwOnError is set; the loop and
        /// SetAutoPulseStatus use the default, so a failed post does not end the loop.
        /// </summary>
        public void SendHeartBeat(SUBSYSTEM_STATE sub_state, string description = "", bool throwOnError = false)
        {
            try
            {
                _logger.LogMessage($"Update subsystem {_subsystem.Name} state: {sub_state}", LogCategory.VERBOSE);
                _client.PostServiceSubsystemState(new ServiceSubsystemState()
                    {
                        State = sub_state,
                        Description = description ?? "",
                        ServiceId = _subsystem.ServiceId,
                        SubsystemId = _subsystem.Id,
                        Timestamp = DateTimeOffset.Now
                    });
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;

                _logger.Error(ex, "Failled to notify server of subsystem update.");

            }
        }

        /// <summary>
        /// Calling this again stops the earlier loop before the new one starts.
        /// </summary>
        public void StartAutoPulse(CancellationToken token, int interval_in_ms = 60000)
        {
            _logger.LogMessage($"Start heartbeat auto pulse for subsystem {_subsystem.Name}.", LogCategory.VERBOSE);

            stopAutoPulse();
            // The lambda captures the local rather than the field, so a later call that replaces
            // _tks does not change which source this loop watches.
            var tks = _tks = CancellationTokenSource.CreateLinkedTokenSource(token);

            _autoPulseTask = Task.Run(async () =>
            {
                // Cancellation during the delay makes Task.Delay throw, ending the task as
                // canceled; this check covers cancellation that arrives while a pulse is being
                // sent.
                while (!tks.IsCancellationRequested)
                {
                    // Send state
                    lock (this.myLock)
                    {
                        SendHeartBeat(_current_pulse_state, _current_pulse_description);
                    }

                    // Wait for next heartbeat
                    await Task.Delay(interval_in_ms, tks.Token);
                }
            });
        }

        public void SendHeartBeat(Exception exception)
        {
            // ToString includes the exception type, message, inner exceptions and stack trace, so
            // the server receives the full error text.
            string error_description = "Error: " + Environment.NewLine + exception.ToString();

            SendHeartBeat(SUBSYSTEM_STATE.ERROR, error_description);
        }

        /// <summary>
        /// Uses config.Credentials.Id as the service id, and the using block disposes the client
        /// even when the post throws; logger may be null, in which case nothing is logged.
        /// </summary>
        public static void SendServiceState(ClientConfiguration config, SERVICE_STATE state, string description = "", bool throwOnError = false, ILogger logger = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            using (var client = new ManagedServiceClient(config, logger))
            {
                try
                {
                    logger?.Verbose($"Update service state: {state}");

                    client.PostManagedServiceState(new ManagedServiceState()
                        {
                            State = state,
                            Description = description ?? "",
                            ServiceId = config.Credentials.Id,
                            Timestamp = DateTimeOffset.Now
                        });
                }
                catch (Exception ex)
                {
                    if (throwOnError)
                        throw;

                    logger?.Error(ex, "Failled to notify server of subsystem update.");

                }
            }

        }

        public void SetAutoPulseStatus(SUBSYSTEM_STATE state, string description = "")
        {
            _logger.Verbose($"Set heartbeat auto pulse status: {state} ({description})");

            lock (this.myLock)
            {
                _current_pulse_description = description;
                _current_pulse_state = state;

                // Send state right away
                SendHeartBeat(_current_pulse_state, _current_pulse_description);
            }
        }

        void stopAutoPulse()
        {
            // Cancel the Task
            _tks?.Cancel();

            // Wait for Termination
            try
            {
                // Waits at most ten seconds; a timeout returns without throwing, while a canceled
                // or faulted task surfaces as the AggregateException caught below.
                _autoPulseTask?.Wait(TimeSpan.FromSeconds(10));
            }
            catch (AggregateException)
            {

            }

            // A loop still running after the wait keeps its source.
            if (_autoPulseTask == null || _autoPulseTask.IsCompleted)
            {
                _tks?.Dispose();
                _tks = null;
            }
        }

        /// <summary>
        /// Stops the loop before disposing the client the loop posts through.
        /// </summary>
        public void Dispose()
        {
            stopAutoPulse();

            if (_client != null)
                _client.Dispose();
        }
    }
}

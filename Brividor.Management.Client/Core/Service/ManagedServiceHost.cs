/*
 * Runs a user-supplied service implementation, sync or async, under a host that also publishes an
 * InstrumentationHost over a local named pipe and reports the service to a management server.
 * Construction validates input and gathers runtime facts. Start opens the pipe, registers with the
 * server, then runs SaveServiceCredential, Configure and Start in that order on a background task.
 * One CancellationTokenSource is shared by the pipe service and the implementation, and Stop
 * cancels it, waits for the task, closes the pipe and reports STOPPED. Registration may write
 * Credentials into the configuration, and updateServiceState sends nothing while Credentials is
 * null.
 */
using Atlas.IT.Instrumentation.Communication;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Logging;
using Newtonsoft.Json;
using System;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brividor.Management.Shared.Models.Utils;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Client.Core.Service;

namespace Brividor.Management.Client.Core.Service
{
    public class ManagedServiceHost
    {
        /// <summary>
        /// Milliseconds per wait slice in Stop: 30000 is 30 seconds, and Stop keeps waiting in
        /// slices of this size until the main task ends, logging each extension.
        /// </summary>
        public static readonly int STOP_TIMEOUT = 30000;

        private Shared.Interfaces.ILogger _logger;
        private ServiceRuntimeInfo _runtime;
        private ClientConfiguration _config;

        /// <summary>
        /// Created once per host and never replaced; the InstrumentationHost and every
        /// implementation step receive its token, so the single Cancel in Stop reaches all of them.
        /// </summary>
        private CancellationTokenSource _tks;
        private InstrumentationHost _instrumentationHost;

        private ServiceHost _namedPipeHost;
        /// <summary>
        /// Set by whichever public constructor was used: when true only _implAsync is set,
        /// otherwise only _impl.
        /// </summary>
        private bool _isAsync;
        private IServiceImplementation _impl;
        private IServiceImplementationAsync _implAsync;
        /// <summary>
        /// Null until Start runs, which lets Stop skip waiting when the host was never started.
        /// </summary>
        private Task _mainTask;
        /// <summary>
        /// Create a new host for implementation.
        /// EntryPoint need to register custom service in ManagedServiceHost
        /// </summary>
        /// <param name="config"></param>
        /// <param name="implementation"></param>
        /// <param name="logger"></param>
        public ManagedServiceHost(ClientConfiguration config, IServiceImplementation implementation, Shared.Interfaces.ILogger logger) : this(config, logger)
        {
            // The private constructor runs first, so logger and config are checked and runtime
            // info is collected before this null check.
            if (implementation == null)
                throw new ArgumentNullException("implementation");

            _isAsync = false;
            _impl = implementation;
        }

        public ManagedServiceHost(ClientConfiguration config, IServiceImplementationAsync implementation, Shared.Interfaces.ILogger logger) : this(config, logger)
        {
            if (implementation == null)
                throw new ArgumentNullException("implementation");

            _isAsync = true;
            _implAsync = implementation;
        }

        private ManagedServiceHost(ClientConfiguration config, Shared.Interfaces.ILogger logger)
        {
            if (logger == null)
                throw new ArgumentNullException("logger");
            _logger = logger;

            if (config == null)
                throw new ArgumentNullException("config");

            _tks = new CancellationTokenSource();

            _config = config;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"ApplicationDirectory: {config.ApplicationDirectory}");
            sb.AppendLine($"AuthenticationURL: {config.AuthenticationURL}");
            sb.AppendLine($"ConnectionString: {config.ConnectionString}");
            sb.AppendLine($"DatabaseFilename: {config.DatabaseFilename}");
            sb.AppendLine($"ManagementURL: {config.ManagementURL}");
            sb.AppendLine($"RuntimeDirectory: {config.RuntimeDirectory}");
            sb.AppendLine($"ServiceDescription: {config.ServiceDescription}");
            sb.AppendLine($"ServiceDisplayName: {config.ServiceDisplayName}");
            sb.AppendLine($"ServiceName: {config.ServiceName}");
            sb.AppendLine($"ServiceRefreshInterval: {config.ServiceRefreshInterval}");
            _logger.LogMessage($"Create managed service host with configuration {sb.ToString()}");

            // Gathered once, so StartTime is the construction time and ServiceId comes from any
            // credentials already present in config.
            _runtime = collectRuntimeInfo(_config);
        }

        /// <summary>
        /// Start Managed service.
        /// </summary>
        public void Start()
        {
            String uri = "net.pipe://localhost/" + _runtime.ServiceName.ToLower();
            _logger.Verbose($"Start named pipe provided {uri}");

            _instrumentationHost = new InstrumentationHost(_runtime, _config, _logger, _tks.Token);
            // The pipe serves this one InstrumentationHost instance, the same object later passed
            // to Configure.
            _namedPipeHost = new ServiceHost(_instrumentationHost);
            _namedPipeHost.AddServiceEndpoint(typeof(IAgent), new NetNamedPipeBinding(), uri);
            _namedPipeHost.Open();
            _logger.LogMessage($"Pipe start {uri}");

            // Runs after the pipe is open and before the implementation starts, so credentials
            // issued by a new registration are already in _config when SaveServiceCredential
            // receives them; an exception here leaves the implementation unstarted and escapes
            // Start.
            registerManagedService();
            if (_isAsync)
            {
                _logger.Verbose("Start implementation (Async).");
                _mainTask = runAsync();
            }
            else
            {
                _logger.Verbose("Start implementation (sync).");
                // The token given to Task.Run only keeps the delegate from starting if
                // cancellation came first; after that, the checks between steps end the task early
                // and it completes normally rather than as canceled.
                _mainTask = Task.Run(() =>
                {
                    _logger.Verbose("Call impl.SaveServiceCredentials");
                    _impl.SaveServiceCredential(_config, _config.Credentials, _tks.Token);
                    if (_tks.IsCancellationRequested)
                        return;

                    _logger.Verbose("Call impl.Configure");
                    _impl.Configure(_config, _instrumentationHost, _tks.Token);
                    if (_tks.IsCancellationRequested)
                        return;

                    _logger.Verbose("Call impl.Start");
                    _impl.Start(_runtime, _tks.Token);
                }, _tks.Token);
            }

            // Only a faulted task gets here. Handle reports one CRASHED state per inner exception
            // with throwOnError set, so a failed report jumps to the catch; either way the finally
            // calls FailFast.
            _mainTask.ContinueWith((task) =>
            {
                try
                {
                    _logger.Fatal(task.Exception, "Fatal ERROR: Service encountered an exception while running.");
                    task.Exception.Handle(ex =>
                    {
                        updateServiceState(SERVICE_STATE.CRASHED, $"Service encountered an exception while running at:"
                                + DateTimeOffset.Now.ToString()
                                + Environment.NewLine
                                + ex?.ToString(), true);
                        return true;
                    });
                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    _logger.Fatal(e, "Fatal Error: Failled to notify server of service crash.");
                    _logger.Verbose(sb.ToString());
                    throw;
                }
                finally
                {
                    // Runs on both paths, so the rethrow above never propagates: the process ends
                    // here after every fault of the main task.
                    Environment.FailFast("Fatal ERROR: Service encountered an exception while running.");
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            
        }

        /// <summary>
        /// Stop Managed service.
        /// Steps:
        /// - Notify implementation to stop
        /// - Wait for end of task.
        /// - Stop inner named pipe host
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_tks != null)
                {
                    _logger.Warning("Send stop signal");
                    // Cancel only signals; each implementation step must observe the token itself
                    // for the wait below to end.
                    _tks.Cancel();
                }

                if (_mainTask != null)
                {
                    try
                    {
                        // Wait for the main subsystem to be stopper.
                        _logger.Warning($"Wait for main task to finish (Timeout={STOP_TIMEOUT})");
                        // Wait returns false after each timeout and the loop tries again, so Stop
                        // blocks until the main task ends, however long that takes; a canceled or
                        // faulted task makes Wait throw AggregateException instead.
                        while(!_mainTask.Wait(TimeSpan.FromMilliseconds(STOP_TIMEOUT)))
                        {
                            _logger.Verbose($"Request additional time {STOP_TIMEOUT}");
                        }
                    }
                    catch (AggregateException aggEx)
                    {
                        aggEx.Handle(x =>
                        {
                            // TaskCanceledException derives from OperationCanceledException, so
                            // both count as a normal cancellation; any other inner exception is
                            // reported as CRASHED, and with throwOnError off a failed report is
                            // only logged.
                            if (x is OperationCanceledException)
                            {
                                _logger.Warning("Service has been cancelled.");
                            }
                            else
                            {
                                _logger.Fatal("Service has been crashed on call to Wait().");
                                updateServiceState(SERVICE_STATE.CRASHED, 
                                    "Service has been crashed on call to Wait() at:" + DateTimeOffset.Now.ToString());
                            }

                            // Marking every inner exception handled lets Stop go on to close the
                            // pipe and report STOPPED.
                            return true;
                        });
                    }
                }

                // Closed only after the main task has ended, so the instrumentation service stays
                // reachable while the implementation shuts down.
                if (_namedPipeHost != null)
                {
                    _logger.LogMessage("Stop named pipe provider");
                    _namedPipeHost.Close();
                }

                // Notify server that service is stopped.
                updateServiceState(SERVICE_STATE.STOPPED, "Service stopped at " + DateTimeOffset.Now.ToString());
                _logger.LogMessage("Shutdown complete. Bye Bye !");

            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Fatal ERROR !! Service encountered an exception on stop.");
                updateServiceState(SERVICE_STATE.CRASHED,
                    "Service encountered an exception on stop at:"
                    + DateTimeOffset.Now.ToString()
                    + Environment.NewLine
                    + ex?.ToString());

                // The CRASHED report here does not throw on failure, so the caller sees the
                // original exception.
                throw;
            }
        }

        /// <summary>
        /// Each step is wrapped in Task.Run, so even its synchronous part runs on the thread pool
        /// and Start returns at the first await. An exception from any step faults the returned
        /// task and triggers the crash continuation, but an OperationCanceledException leaves it
        /// canceled, which Stop treats as a normal cancellation.
        /// </summary>
        private async Task runAsync()
        {
            _logger.Verbose("Call _implAsync.SaveServiceCredentials");
            await Task.Run(async () =>
            {
                await _implAsync.SaveServiceCredentialAsync(_config, _config.Credentials, _tks.Token);
            });
            // Checked between steps, so a stop during credential saving skips Configure and Start;
            // the task then completes normally.
            if (_tks.IsCancellationRequested)
                return;

            _logger.Verbose("Call _implAsync.Configure");
            await Task.Run(async () =>
            {
                await _implAsync.ConfigureAsync(_config, _instrumentationHost, _tks.Token);
            });
            if (_tks.IsCancellationRequested)
                return;

            _logger.Verbose("Call _implAsync.Start");
            await Task.Run(async () =>
            {
                await _implAsync.StartAsync(_runtime, _tks.Token);
            });
        }

        private void registerManagedService()
        {
            // Stays 0 in offline mode, where the whole server exchange is skipped.
            int serviceId = 0;
            _logger.LogMessage($"Register service to management server: {_config.ManagementURL}");

            using (var managementClient = new ManagedServiceClient(_config, _logger))
            {
                if (!_config.OfflineMode)
                {
                    // Check if service was already saved on management server.
                    _logger.Verbose($"Search for service on managment server with hostname: {_runtime.Hostname} and service_name {_runtime.ServiceName} and service_id {_runtime.ServiceId}");
                    serviceId = managementClient.RetrieveServiceId(_runtime.ServiceName, _runtime.Hostname, _runtime.ServiceId);
                    // The lookup matches by name, hostname and current ServiceId;
                    // SERVICE_NOT_FOUND means there is no record, so a new one is registered.
                    if (serviceId == CONSTANTS.SERVICE_NOT_FOUND)
                    {
                        // Service is not registered, do it ! 
                        try
                        {
                            ClientCredential cred = managementClient.RegisterNewService(_runtime);
                            // The issued credentials become the config's credentials and the
                            // runtime's ServiceId, which later state updates depend on.
                            _config.Credentials = cred;
                            _runtime.ServiceId = cred.Id;

                            _logger.Warning($"Service has been registered with id {_runtime.ServiceId}");
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Unable to connect to server.");
                            _logger.LogMessage("Registration error. Trying an offline mode.");
                            // A registration failure switches to offline mode instead of failing,
                            // so the STARTING report below is skipped and Credentials stay as they
                            // were.
                            _config.OfflineMode = true;
                        }
                    }
                    else
                    {
                        // An other service is using the same name and hostname on the server. 
                        if (!_config.OfflineMode && _config.Credentials == null)
                        {
                            throw new Exception($"Service with name {_runtime.ServiceName} on {_runtime.Hostname} is already exists on management server. "
                                + Environment.NewLine
                                + "Is the ServiceID not stored after registration ? Credentials are losts");
                        }

                        // Server id 42 with stored Id 42 passes on to the runtime update; stored
                        // Id 7 throws here, and missing credentials throw at the check above, so
                        // Start fails.
                        if (!_config.OfflineMode && serviceId != _config.Credentials.Id)
                        {
                            // Local configuration and remote not match, stop here
                            throw new Exception("Service ID is different than stored in managed system. Are you reusing configuration ?");
                        }

                        if (!_config.OfflineMode)
                        {
                            // This server has registered this service, update last informations
                            managementClient.UpdateServiceRuntimeInfo(_runtime);
                        }
                    }

                    if (!_config.OfflineMode)
                    {
                        // Sent only while still online; updateServiceState itself also sends
                        // nothing while Credentials is null.
                        updateServiceState(SERVICE_STATE.STARTING, "Service started at " + DateTimeOffset.Now.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Create runtime information for registration or sending update
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private ServiceRuntimeInfo collectRuntimeInfo(ClientConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            _logger.LogMessage("Collect service runtime information");

            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            // Version is the file version of the entry assembly, and InstallPath below uses the
            // same entry assembly location.
            String versionFile = System.Diagnostics.FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion;

            System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();

            // Find out who is running the service
            string userName = "Unknown";
            // Queries WMI for this process; userName changes from "Unknown" only when the row has
            // an ExecutablePath.
            using (var query = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = '" + process.Id + "'"))
            {
                foreach (System.Management.ManagementObject item in query.Get())
                {
                    object path = item["ExecutablePath"];

                    if (path != null)
                    {
                        string strCommandLine = path.ToString();

                        //OWNER
                        string[] o = { String.Empty, String.Empty };
                        // GetOwner writes its outputs into the array passed in, and element 0
                        // receives the user name.
                        item.InvokeMethod("GetOwner", (object[])o);
                        userName = o[0];
                    }
                }
            }

            // Without stored credentials, the runtime carries the SERVICE_NOT_FOUND sentinel as
            // its ServiceId.
            int serviceId = config.Credentials != null ? config.Credentials.Id : CONSTANTS.SERVICE_NOT_FOUND;


            string domain = string.Empty;
            using (var query2 = new System.Management.ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
            foreach (System.Management.ManagementObject item in query2.Get())
            {
                // When Workgroup is null the Domain value is used; either way the machine name is
                // prefixed below, so machine SRV01 in domain example.local gives hostname
                // SRV01.example.local.
                if (item["Workgroup"] == null)
                {
                    domain = item["Domain"].ToString();
                }
                else
                {
                    domain = item["Workgroup"].ToString();
                }
            }

            // DNS suffix could be turned off -> the full name be red as workgroup name
            domain = System.Environment.MachineName + "." + domain;
        
            // LastUpdate and StartTime are both read from the clock at collection time.
            ServiceRuntimeInfo runtime = new ServiceRuntimeInfo()
            {
                Hostname = domain,                                          
                InstallPath = entryAssembly.Location,
                Username = userName,
                Version = versionFile.ToString(),
                ServiceId = serviceId,
                ServiceName = config.ServiceName,
                DisplayName = config.ServiceDisplayName,
                Description = config.ServiceDescription,
                Type = config.ServiceType,
                LastUpdate = DateTimeOffset.Now,
                StartTime = DateTimeOffset.Now
            };
            _logger.LogMessage($"RunTime Info : {JsonConvert.SerializeObject(runtime)}");
            return runtime;
        }

        /// <summary>
        /// Notify managed server of service state.
        /// Like started or error
        /// </summary>
        /// <param name="service_state"></param>
        /// <param name="Description"></param>
        /// <param name="throwOnError"></param>
        private void updateServiceState(SERVICE_STATE service_state, String Description = "", bool throwOnError = false)
        {
            // No credentials = not registered
            if (_config.Credentials == null)
                return;

            // Each call opens its own ManagedServiceClient; only the crash continuation passes
            // throwOnError, and every other caller just gets the failure logged.
            try
            {
                _logger.LogMessage($"Update service state: {service_state}");
                using (var managementClient = new ManagedServiceClient(_config, _logger))
                {
                    // A null Description becomes an empty string; ServiceId comes from the
                    // credentials checked above.
                    ManagedServiceState sevice_state_out = new ManagedServiceState()
                    {
                        Description = Description ?? "",
                        Timestamp = DateTimeOffset.Now,
                        ServiceId = _config.Credentials.Id,
                        State = service_state
                    };

                    managementClient.PostManagedServiceState(sevice_state_out);
                }
            }
            catch(Exception e)
            {
                if (throwOnError)
                    throw;

                _logger.Error(e, "Failled to notify server of service update.");
            }
        }
    }
}

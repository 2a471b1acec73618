/*
 * Hosts a set of subsystems for a managed service and keeps them in step with a list fetched from
 * a management server. ConfigureAsync stores the configuration and instrumentation that every
 * later call reads, so it must run before StartAsync. StartAsync then loops until cancelled. Each
 * pass downloads the subsystem list, or reads the copy cached as JSON files on disk when the
 * download fails. It then stops running subsystems that finished, were disabled or are no longer
 * listed, starts enabled ones not yet running, and waits a heartbeat interval. Running subsystems
 * live in a shared concurrent dictionary that start_subsystems fills and stop_subsystems empties,
 * and state changes are posted to the server when credentials are present.
 */
using Brividor.Management.Client.Core.Model;
using Brividor.Management.Client.Core.Repository;
using Brividor.Management.Client.Core.Subsystem;
using Newtonsoft.Json;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brividor.Management.Shared.Models.Settings;

namespace Brividor.Management.Client.Core.Service
{
    /// <summary>
    /// Derived classes supply the subsystem factories and credential storage; the refresh loop,
    /// task bookkeeping and on-disk cache live here.
    /// </summary>
    public abstract class AbstractSubsystemHostAsync : IServiceImplementationAsync 
    {
        /// <summary>
        /// One entry per started subsystem, holding its task, implementation and token source. It
        /// is keyed with ServiceSubsystemEqualityComparer so entries from the server, from disk and
        /// from earlier passes match the same running task. Several stop tasks may remove entries
        /// at once.
        /// </summary>
        private ConcurrentDictionary<ServiceSubsystem, SubsystemTask> _tasks; 
        /// <summary>
        /// Set by ConfigureAsync and handed to each subsystem's Prepare or PrepareAsync.
        /// </summary>
        private InstrumentationHost _instrumentation;
        protected ILogger _logger;
        protected ClientConfiguration _config;

        /// <summary>
        /// Runs the parameterless constructor first, so _tasks exists before the logger is checked.
        /// </summary>
        public AbstractSubsystemHostAsync(ILogger logger) : this()
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }
            this._logger = logger;
        }

        /// <summary>
        /// Leaves _logger null; ConfigureAsync logs straight away, so a caller using this
        /// constructor needs _logger assigned before then.
        /// </summary>
        public AbstractSubsystemHostAsync()
        {
            _tasks = new ConcurrentDictionary<ServiceSubsystem, SubsystemTask>(new ServiceSubsystemEqualityComparer());
        }

        /// <summary>
        /// start_subsystems calls both factories for every subsystem type. Null from both marks the
        /// subsystem ERROR, and when both return an object the synchronous one is run.
        /// </summary>
        public abstract ISubsystemImplementation CreateSubsystem(SUBSYSTEM_TYPE type);
        public abstract ISubsystemImplementationAsync CreateAsyncSubsystem(SUBSYSTEM_TYPE type);

        public abstract Task SaveServiceCredentialAsync(ClientConfiguration config, ClientCredential credentials, CancellationToken token);
        public abstract Task RemoveServiceCredentialAsync(ClientConfiguration config);
        public abstract Task<ClientCredential> ReadServiceCredentialAsync(ClientConfiguration config);

        /// <summary>
        /// Requires config, instrumentation and config.Credentials to be non-null, logs the main
        /// settings, and stores config and instrumentation in the fields StartAsync and the helpers
        /// read.
        /// </summary>
        public virtual async Task ConfigureAsync(ClientConfiguration config, InstrumentationHost instrumentation, CancellationToken token)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (instrumentation == null)
            {
                throw new ArgumentNullException(nameof(instrumentation));
            }

            if (config.Credentials == null)
            {
                throw new ArgumentNullException("credentials");
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine($"ApplicationDirectory: {config.ApplicationDirectory}");
            stringBuilder.AppendLine($"AuthenticationURL: {config.AuthenticationURL}");
            stringBuilder.AppendLine($"ConnectionString: {config.ConnectionString}");
            stringBuilder.AppendLine($"DatabaseFilename: {config.DatabaseFilename}");
            stringBuilder.AppendLine($"ManagementURL: {config.ManagementURL}");
            stringBuilder.AppendLine($"RuntimeDirectory: {config.RuntimeDirectory}");
            stringBuilder.AppendLine($"ServiceDescription: {config.ServiceDescription}");
            stringBuilder.AppendLine($"ServiceDisplayName: {config.ServiceDisplayName}");
            stringBuilder.AppendLine($"ServiceName: {config.ServiceName}");
            stringBuilder.AppendLine($"ServiceRefreshInterval: {config.ServiceRefreshInterval}");
            _logger.LogMessage($"Configure Service {stringBuilder.ToString()}");

            _config = config;
            _instrumentation = instrumentation;

            // HOT CONFIGURATION
            if (!string.IsNullOrWhiteSpace(config.ConnectionString) && config.UploadLogs && !config.OfflineMode)
            {
                // Local tables and the protobuf serializer are set up only when a connection
                // string is given, log upload is on and the client is not offline.
                _logger.Verbose("Configure Local Database");

                // The creator is disposed as soon as the base tables exist.
                using (TableCreator creator = new TableCreator(_logger, config.ConnectionString))
                {
                    creator.CreateBaseTables();
                }

                _logger.Verbose("Configure Protobuf Serializer");
                ManagedServiceClient.SetupProtobufSerializer();

                _logger.Verbose("Update Logger with PersistentLogSink");
            }

            await Task.Delay(100);
        }

        /// <summary>
        /// Needs ConfigureAsync first, since _config is read at once. One ManagedServiceClient
        /// serves the whole loop for downloads and the service state, while subsystem state updates
        /// open their own clients.
        /// </summary>
        public virtual async Task StartAsync(ServiceRuntimeInfo runtime, CancellationToken token)
        {
            try
            {
                using (var client = new ManagedServiceClient(_config, _logger))
                {

                    while (!token.IsCancellationRequested)
                    {
                        // ServiceRefreshInterval is in milliseconds and the division is integer,
                        // so 15500 gives 15 here and 15000 ms after the multiply below.
                        double serviceHeartbeatInterval = _config.ServiceRefreshInterval / 1000;
                        try
                        {
                            var pending_subsystems = new List<ServiceSubsystem>();

                            try
                            {
                                _logger.LogMessage("Download subsystem list from server");

                                // Any failure here or while reading listener settings lands in the
                                // catch below and switches this pass to offline mode.
                                pending_subsystems = client.RetrieveServiceSubsystems().ToList();

                                pending_subsystems.ForEach(subsystem =>
                                {
                                    if (subsystem.Type == SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER)
                                    {
                                        // An exception here, such as from unreadable SettingsJson,
                                        // is caught like a failed download, so the pass runs from
                                        // the disk cache even though the list arrived.
                                        SilentPrintClientSettings setting1 = JsonConvert.DeserializeObject<SilentPrintClientSettings>(subsystem.SettingsJson);
                                        serviceHeartbeatInterval = setting1.HeartBeatInterval.TotalSeconds;
                                    }
                                });

                                // Reset on every successful download, so one failed pass does not
                                // keep the client offline.
                                _config.OfflineMode = false;

                            }
                            catch (Exception inner)
                            {
                                _logger.Error(inner, "Not able to retrieve subsytem info from server.");
                                _logger.LogMessage("SubSystem Fetch Failed, Attemting to continue in OfflineMode.");
                                _config.OfflineMode = true;
                            }

                            if (_config.OfflineMode)
                            {
                                _logger.LogMessage("OfflineMode : Read subsystem list from disk");
                                // The disk cache yields only enabled subsystems. Offline, the
                                // disabled group in listSubsystemsToStop is therefore empty, and
                                // anything absent from disk counts as removed and is stopped.
                                pending_subsystems = read_subsystemFiles().ToList();

                            }
                            else
                            {
                                _logger.LogMessage("Online mode");
                                // Cached subsystems that the server no longer lists lose their file,
                                // so an offline pass does not start them again.
                                read_subsystemFiles().Except(pending_subsystems, new ServiceSubsystemEqualityComparer()).ToList().ForEach(delete_subsystemFile);

                                // Every listed subsystem, enabled or not, is written to disk;
                                // read_subsystemFiles filters out the disabled ones when reading.
                                pending_subsystems.ForEach(subsystem =>
                                {
                                    save_subsystemFile(subsystem);
                                });
                            }

                            // Checked between steps so that a cancellation during the download
                            // does not go on to stop or start subsystems; break leads to the final
                            // stop after the loop.
                            if (token.IsCancellationRequested)
                            {
                                _logger.Warning("Cancellation trigger : Main Thread exit.");
                                break;
                            }

                            var subsystemsToStop = listSubsystemsToStop(pending_subsystems);
                            _logger.LogMessage($"Stop {subsystemsToStop.Count()} subsystems concurrently");
                            // stop_subsystems has already launched all its tasks, so the stops run
                            // in parallel. This await waits for all of them, and they must finish
                            // before the start list is built below.
                            await Task.WhenAll(stop_subsystems(subsystemsToStop, token));

                            if (token.IsCancellationRequested)
                            {
                                _logger.Warning("Cancellation trigger : Main Thread exit.");
                                break;
                            }

                            // Built after the stops, so a subsystem just removed for having
                            // crashed starts again in this pass if still enabled. For example, if
                            // A's task faulted, A is in the stop list and loses its _tasks entry;
                            // being enabled and no longer a key, it is then in the start list.
                            var subsystemsToStart = listSubsystemsToStart(pending_subsystems);
                            _logger.LogMessage($"Start {subsystemsToStart.Count()} subsystems.");

                            // Not awaited: start_subsystems only launches tasks and records them,
                            // returning once each has been handled.
                            start_subsystems(subsystemsToStart, token);
                            // RUNNING is posted after every completed pass, whatever individual
                            // subsystems did.
                            updateServiceState(client, SERVICE_STATE.RUNNING);
                        }
                        catch (Exception inEx)
                        {
                            _logger.Error(inEx, "Failled to start/stop subsystems.");
                            // The rethrow ends the loop. Only an OperationCanceledException is
                            // caught outside, so any other exception leaves StartAsync without
                            // running the final stop after the loop.
                            throw;
                        }

                        // The refresh interval comes from an ATLASPRINTSERVICE_LISTENER subsystem's
                        // HeartBeatInterval, cut to whole seconds and then turned into
                        // milliseconds. For example, 90.7 s becomes 90 and then 90000 ms. If there
                        // is no such subsystem, or the download fails before one is read, the
                        // interval stays as it was: the configured one or the last one read. If
                        // there are several, the last one in list order sets it.
                        _config.ServiceRefreshInterval = (int)serviceHeartbeatInterval;
                        _config.ServiceRefreshInterval = _config.ServiceRefreshInterval * 1000;

                        // Cancelling the token during this wait throws a TaskCanceledException,
                        // which the OperationCanceledException catch below handles; this is the
                        // usual way the loop ends.
                        await Task.Delay(_config.ServiceRefreshInterval, token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("Managed service has been cancelled.");
            }
            
            // Stops every subsystem still recorded in _tasks, both after cancellation and after a
            // break from the loop.
            await Task.WhenAll(stop_subsystems(_tasks.Keys, token));
        }

        /// <summary>
        /// Launches each subsystem as a task and records it in _tasks. A failure for one subsystem
        /// is caught and posted as ERROR, so the rest still start.
        /// </summary>
        private void start_subsystems(IEnumerable<ServiceSubsystem> subsystems, CancellationToken token)
        {
            foreach (var subsystem in subsystems)
            {
                try
                {
                    _logger.LogMessage($"Create subsystem: {subsystem.Type}. Name :{subsystem.DisplayName}");

                    ISubsystemImplementation subsystem_impl = CreateSubsystem(subsystem.Type);
                    ISubsystemImplementationAsync subsystem_impl2 = CreateAsyncSubsystem(subsystem.Type);

                    if (subsystem_impl == null && subsystem_impl2 == null)
                    {
                        _logger.Fatal($"No subsystem implementation for {subsystem.Type}");

                        updateSubsystemState(subsystem, SUBSYSTEM_STATE.ERROR, "No subsystem implementation for " + subsystem.Type.ToString());
                        continue;
                    }

                    // Async is used only when the synchronous factory returned null.
                    bool asyncSub = false;
                    if (subsystem_impl == null)
                    {
                        asyncSub = true;
                    }

                    // Linked to the service token, so cancelling the service cancels every
                    // subsystem, while stop_subsystems can cancel one alone through this source.
                    var subsystem_tks = CancellationTokenSource.CreateLinkedTokenSource(token);

                    Task thread;
                    if (asyncSub)
                    {
                        _logger.Verbose($"Start subsystem {subsystem.Name} (Async).");
                        thread = runAsync(subsystem, subsystem_impl2, subsystem_tks);
                    }
                    else
                    {
                        _logger.Verbose($"Start subsystem {subsystem.Name} (sync).");
                        // Prepare and Execute run on the thread pool; a cancellation that arrives
                        // during Prepare skips Execute.
                        thread = Task.Run(() =>
                        {
                            _logger.Verbose($"Call subsystem.Prepare");
                            subsystem_impl.Prepare(_instrumentation, _config, subsystem, subsystem_tks.Token);

                            if (subsystem_tks.IsCancellationRequested)
                            {
                                return;
                            }

                            _logger.Verbose($"Call subsystem.Execute");
                            subsystem_impl.Execute(subsystem_tks.Token);
                        });
                    }

                    // UPDATE SUBSYSTEM STATE ON ERROR
                    thread.ContinueWith((Task task) =>
                    {
                        // Runs only when the task faulted. Each inner exception posts its own
                        // ERROR state, and marking all of them handled keeps this continuation
                        // from faulting.
                        _logger.Fatal(task.Exception, $"ERROR: Service encountered an exception while running.");

                        task.Exception.Handle(ex =>
                        {
                            updateSubsystemState(subsystem, SUBSYSTEM_STATE.ERROR, "Subsystem encountered an exception while running at:" + DateTimeOffset.Now + Environment.NewLine + ex?.ToString());
                            return true;
                        });
                    }, TaskContinuationOptions.OnlyOnFaulted);

                    // ADD SUBSYSTEM TASK TO LIST
                    var added = _tasks.TryAdd(subsystem, new SubsystemTask()
                    {
                        Task = thread,
                        Impl = asyncSub ? subsystem_impl2 as ISubsystem : subsystem_impl as ISubsystem,
                        TokenSource = subsystem_tks
                    });

                    // Posted before the add result is checked, so a failed add posts START_PENDING
                    // and then ERROR from the catch below.
                    updateSubsystemState(subsystem, SUBSYSTEM_STATE.START_PENDING, "Subsystem started at " + DateTimeOffset.Now);

                    // TryAdd fails when _tasks already holds an equal key, for example when the
                    // pending list contains two entries the comparer treats as equal. The second
                    // entry's task has already been launched by then.
                    if (!added)
                    {
                        throw new Exception("Failled to add subsystem task to list");
                    }
                }
                catch (Exception inEx)
                {
                    _logger.Fatal(inEx, $"ERROR: Failled to start subsystem {subsystem.Name}");
                    updateSubsystemState(subsystem, SUBSYSTEM_STATE.ERROR, "Failled to start subsystem at:" + DateTimeOffset.Now + Environment.NewLine + inEx?.ToString());
                }
            }
        }
        /// <summary>
        /// Task.Run with a task-returning lambda waits for the inner task, so PrepareAsync finishes
        /// before the cancellation check. A cancellation during prepare skips ExecuteAsync.
        /// </summary>
        private async Task runAsync(ServiceSubsystem subsystem, ISubsystemImplementationAsync implAsync, CancellationTokenSource tks)
        {
            _logger.Verbose($"Call subsystem.Prepare");
            await Task.Run(() => implAsync.PrepareAsync(_instrumentation, _config, subsystem, tks.Token,  _logger));

            if (tks.IsCancellationRequested)
            {
                return;
            }

            _logger.Verbose($"Call subsystem.Execute");
            await Task.Run(() => implAsync.ExecuteAsync(tks.Token));
        }
        /// <summary>
        /// Builds the list eagerly, so every stop task is already running when this returns. Each
        /// one removes the entry, disposes the implementation, cancels the token source and waits
        /// up to 60 s. The returned tasks are the STOPPED continuations, which run whatever the
        /// stop did, so awaiting them never surfaces a stop failure.
        /// </summary>
        private IEnumerable<Task> stop_subsystems(IEnumerable<ServiceSubsystem> subsystems,  CancellationToken token)
        {
            var threads = new List<Task>();

            foreach (var subsystem in subsystems)
            {
                var sub = subsystem;
                var task = Task.Run(() =>
                {
                    SubsystemTask sub_task = null;
                    try
                    {
                        _logger.Warning($"Stop subsystem {subsystem.Name}");

                        // Fails when another stop already removed the key, as when
                        // listSubsystemsToStop lists a subsystem twice. The exception thrown is
                        // not an AggregateException, so it escapes the catch, yet STOPPED is still
                        // posted by the continuation.
                        if (!_tasks.TryRemove(subsystem, out sub_task))
                        {
                            throw new Exception("Failled to remove subsystem task from list");
                        }

                        // TRIGGER IMPLEMENTATION DISPOSAL
                        sub_task.Impl.Dispose();

                        // CANCEL NON RUNNING SUBSYSTEMS
                        if (sub_task.Task.IsCanceled || sub_task.Task.IsFaulted || sub_task.Task.IsCompleted)
                        {
                            // IsCompleted is also true for faulted and cancelled tasks, so any
                            // finished task returns here without a cancel; the finally block still
                            // disposes its token source.
                            _logger.Warning($"Subsystem {subsystem.Name} is already completed. Most likely caused by a crash or premature completion.");
                            return;
                        }

                        // CANCELLATION TOKEN
                        sub_task.TokenSource.Cancel();

                        // JOIN THREAD
                        if (!sub_task.Task.Wait(TimeSpan.FromSeconds(60)))
                        {
                            // A task that outlives the wait keeps running with no entry in _tasks,
                            // and its token source is kept because the finally block disposes only
                            // after completion.
                            _logger.Error($"Subsystem {subsystem.Name} has not completed in allocated time.");
                        }
                    }
                    catch (AggregateException aEx)
                    {
                        // Wait rethrows a cancelled or faulted task's exceptions wrapped in an
                        // AggregateException. Each is logged and treated as handled, so the stop
                        // task ends normally.
                        aEx.Handle((x) =>
                        {
                            if (x is OperationCanceledException)
                            {
                                _logger.Warning($"Subsystem {subsystem.Name} has been cancelled.");
                            }
                            else
                            {
                                _logger.Warning($"Subsystem {subsystem.Name} is already finished. Most likely caused by a crash or premature completion.");
                            }
                            return true;
                        });
                    }
                    finally
                    {
                        // The linked source is released once its subsystem has ended.
                        if (sub_task != null && sub_task.Task.IsCompleted)
                        {
                            sub_task.TokenSource.Dispose();
                        }
                    }

                    _logger.Warning($"Subsystem {subsystem.Name} is stopped.");
                }).ContinueWith((Task t) =>
                {
                    // Posts STOPPED whether the stop task succeeded or faulted.
                    updateSubsystemState(sub, SUBSYSTEM_STATE.STOPPED, "Subsystem stopped at " + DateTimeOffset.Now);
                });

                threads.Add(task);
            }
            return threads;
        }
        /// <summary>
        /// Collects three groups from _tasks: tasks that have finished, subsystems the pending list
        /// marks disabled, and subsystems missing from pending. A subsystem can fall in more than
        /// one group, such as a crashed one that was also disabled, and then appears more than
        /// once.
        /// </summary>
        private IEnumerable<ServiceSubsystem> listSubsystemsToStop(IEnumerable<ServiceSubsystem> pending)
        {
            var subsystemsToStop = new List<ServiceSubsystem>();

            // ABORTED SUBSYSTEMS
            var completedSubsystems = _tasks.Where(kv => kv.Value.Task.IsFaulted || kv.Value.Task.IsCompleted || kv.Value.Task.IsCanceled);
            // The query is lazy and runs again for each Count and Select, reading task states anew
            // each time.
            if (completedSubsystems.Count() > 0)
            {
                subsystemsToStop.AddRange(completedSubsystems.Select(t => t.Key));
                _logger.Verbose($"Subsystem tasks already completed/crashed: {completedSubsystems.Count()}");
            }

            // DISABLED SUBSYSTEMS
            var disabledSubsystems = _tasks.Keys.Intersect(pending.Where(tks => tks.Enabled == false), new ServiceSubsystemEqualityComparer());
            // Intersect keeps only running keys, so a disabled subsystem that is not running is
            // not stopped.
            if (disabledSubsystems.Count() > 0)
            {
                subsystemsToStop.AddRange(disabledSubsystems);
                _logger.Verbose($"Disabled subsystems from server: {disabledSubsystems.Count()}");
            }

            // SUBSYSTEM THAT ARE NO LONGER ON THE SERVER
            var removedSubsytems = _tasks.Keys.Except(pending, new ServiceSubsystemEqualityComparer());
            // Running keys absent from pending. Offline, this includes subsystems whose file is
            // missing, unreadable or disabled.
            if (removedSubsytems.Count() > 0)
            {
                subsystemsToStop.AddRange(removedSubsytems);
                _logger.Verbose($"New subsystems from server: {removedSubsytems.Count()}");
            }
        
            return subsystemsToStop;
        }
        /// <summary>
        /// Returns enabled subsystems in pending that have no entry in _tasks. It runs after the
        /// stops, so removed entries can start again; with no enabled subsystems it returns an
        /// empty list.
        /// </summary>
        private IEnumerable<ServiceSubsystem> listSubsystemsToStart(IEnumerable<ServiceSubsystem> pending)
        {
            var enabledSubsystems = pending.Where(tsk => tsk.Enabled == true);

            return enabledSubsystems.Count() > 0 ? enabledSubsystems.Except(_tasks.Keys, new ServiceSubsystemEqualityComparer()) : new List<ServiceSubsystem>();
        }

        /// <summary>
        /// Opens a new client for each call and posts one state record. It returns without posting
        /// when config has no credentials, and a posting failure is logged unless throwOnError is
        /// set.
        /// </summary>
        private void updateSubsystemState(ServiceSubsystem sub, SUBSYSTEM_STATE sub_state, string description = "", bool throwOnError = false)
        {
            if (_config.Credentials == null)
            {
                // CANT UPDATE STATE WHEN OFFLINE
                return;
            }

            try
            {
                _logger.Verbose($"Update subsystem {sub.Name} state: {sub_state}");
                using (var client = new ManagedServiceClient(_config, _logger))
                {
                    var state = new ServiceSubsystemState()
                    {
                        Description = description ?? "",
                        Timestamp = DateTimeOffset.Now,
                        ServiceId = sub.ServiceId,
                        SubsystemId = sub.Id,
                        State = sub_state
                    };

                    client.PostServiceSubsystemState(state);
                }
            }
            catch (Exception inEx)
            {
                if (throwOnError)
                {
                    throw;
                }

                _logger.Error(inEx, "Failled to notify server of subsystem update.");
            }
        }
        /// <summary>
        /// Uses the caller's client and identifies the service by the credential Id. Failures are
        /// logged, not thrown, so the refresh loop goes on.
        /// </summary>
        private void updateServiceState(ManagedServiceClient client, SERVICE_STATE service_state)
        {
            if (client == null)
            {
                // CANT UPDATE STATE WHEN OFFLINE
                return;
            }

            if (_config.Credentials == null)
            {
                // CANT UPDATE STATE WHEN OFFLINE
                return;
            }

            try
            {
                _logger.Verbose($"Update service state: {service_state}");
                var state = new ManagedServiceState()
                {
                    Description = "",
                    Timestamp = DateTimeOffset.Now,
                    ServiceId = _config.Credentials.Id,
                    State = service_state
                };

                client.PostManagedServiceState(state);
            }
            catch (Exception inEx)
            {
                _logger.Error(inEx, "Failled to notify server of service update.");
            }
        }

        /// <summary>
        /// Reads every subsystems_*.json file directly inside the subsystem directory under
        /// RuntimeDirectory, creating the directory if absent. Disabled subsystems and files that
        /// fail to read or parse are skipped, so an empty cache gives an empty list.
        /// </summary>
        private IEnumerable<ServiceSubsystem> read_subsystemFiles()
        {
            // CHECK DIR
            var dir = Path.Combine(_config.RuntimeDirectory, CONSTANTS.SUBSYSTEM_DIRECTORY);
            if (!Directory.Exists(dir))
            {
                _logger.Warning($"Create directory: {dir}");
                Directory.CreateDirectory(dir);
            }

            var subsystems = new List<ServiceSubsystem>();
            var files = Directory.GetFiles(dir, "subsystems_*.json", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                try
                {
                    var content = File.ReadAllText(file);
                    var subsystem = JsonConvert.DeserializeObject<ServiceSubsystem>(content);

                    _logger.Verbose($"Read subsystem {subsystem.Name} from disk ({Path.GetFileName(file)}).");
                    if (subsystem.Enabled) 
                    {
                        subsystems.Add(subsystem);
                    }
                }
                catch (Exception inEx)
                {
                    _logger.Error(inEx, $"Failled to read subsystem: {Path.GetFileName(file)}): ");
                }
            }

            return subsystems;
        }
        /// <summary>
        /// The file name comes from DisplayName, so two subsystems sharing a DisplayName share one
        /// file, and the later one in list order is what remains. Write errors are logged, not
        /// thrown.
        /// </summary>
        private void save_subsystemFile(ServiceSubsystem subsystem ) {
            var dir = Path.Combine(_config.RuntimeDirectory, CONSTANTS.SUBSYSTEM_DIRECTORY);
            if (!Directory.Exists(dir))
            {
                _logger.Warning($"Create directory: {dir}");
                Directory.CreateDirectory(dir);
            }

            var file = "subsystems_" + subsystem.DisplayName + ".json";
            _logger.LogMessage($"Save Subsystem :{file}");
            _logger.Verbose($"Write subsystem {subsystem.Name} to disk ({file}).");

            try
            {
                // Rejects names that would put the file anywhere but directly in dir. For example,
                // a DisplayName of "a/b" would land in a subdirectory named subsystems_a.
                if (!isDirectChild(dir, Path.Combine(dir, file)))
                {
                    _logger.Error($"Unable to save client configuration file: {file} is not a file name in directory: {dir}");
                    return;
                }

                File.WriteAllText(Path.Combine(dir, file), JsonConvert.SerializeObject(subsystem));
            }
            catch (Exception inEx)
            {
                _logger.Error(inEx, $"Unable to save client configuration file: {file} in directory: {dir}");
            }
        }
        /// <summary>
        /// Uses the same DisplayName-based file name and directory check as save_subsystemFile; a
        /// file that does not exist is ignored.
        /// </summary>
        private void delete_subsystemFile(ServiceSubsystem subsystem) {

            if (_config == null)
            {
                throw new ArgumentNullException("config");
            }

            var dir = Path.Combine(_config.RuntimeDirectory, CONSTANTS.SUBSYSTEM_DIRECTORY);
            if (!Directory.Exists(dir))
            {
                _logger.Warning($"Create directory: {dir}");
                Directory.CreateDirectory(dir);
            }

            var file = "subsystems_" + subsystem.DisplayName + ".json";
            if (!isDirectChild(dir, Path.Combine(dir, file)))
            {
                _logger.Error($"Unable to delete subsystem file: {file} is not a file name in directory: {dir}");
                return;
            }

            if (File.Exists(Path.Combine(dir, file)))
            {
                _logger.Verbose($"Delete subsystem {subsystem.Name} to disk ({file}).");
                File.Delete(Path.Combine(dir, file));
            }
        }

        /// <summary>
        /// Resolves both paths to full form and compares the file's parent with the directory,
        /// ignoring case and trailing separators. GetDirectoryName gives null for a root path,
        /// which counts as not a child.
        /// </summary>
        private static bool isDirectChild(string dir, string path)
        {
            var fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            return parent != null && string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullDir, StringComparison.OrdinalIgnoreCase);
        }

    }
}

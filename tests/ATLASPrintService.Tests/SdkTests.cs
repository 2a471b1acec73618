/*
 * Exercises the management client libraries end to end against a `ManagementServerProcess` and
 * against a temporary SQLite file. Most tests start a fresh server in a `using` block, so each
 * test sees an empty state. They drive the alert, inventory, managed-service, heartbeat and
 * instrumentation clients, then check results through the clients' own reads or through
 * `server.State()`, `Count` and `Calls`. `RegisteredService` is the shared setup: it first
 * confirms the service is unknown, then registers it and returns a configuration holding the
 * issued credentials.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using Atlas.IT.Instrumentation.Communication.Data;
using Brividor.Management.Client.Core.Model;
using Brividor.Management.Client.Core.Repository;
using Brividor.Management.Client.Core.Service;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Shared.Models.Alerting;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.Logging;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Monitoring;
using Brividor.Management.Shared.Models.Product;
using Brividor.Management.Shared.Models.Utils;
using Newtonsoft.Json.Linq;
using RenvaVik.ExceptionHandling;
using Xunit;

namespace ATLASPrintService.Tests
{
    /// <summary>The management client libraries against the management server stand-in.</summary>
    public class SdkTests
    {
        private static readonly RenvaVikLogging Logger = new RenvaVikLogging();

        [Fact]
        public void AlertClientRegistersPostsReadsAndDeletesAlerts()
        {
            using (var server = new ManagementServerProcess())
            {
                var config = new AgentConfiguration(server.Url, "print-agent", server.Url);
                // A separate client performs the registration. The credentials it returns are
                // stored on `config`, so the client built next authenticates as the new agent.
                config.Credentials = new AlertClient(config, Logger).RegisterNewAgent(new AlertAgent { Name = "print-agent", Hostname = "labhost" });
                using (var client = new AlertClient(config, Logger))
                {
                    var source = Guid.NewGuid();
                    client.PostAlert(new Alert { SourceUniqueId = source, Title = "Printer offline", Type = ALERT_TYPE.UNKNOWN });
                    client.PostAlert(new Alert { SourceUniqueId = Guid.NewGuid(), Title = "Queue stalled" });
                    var active = client.GetAllActiveAlerts().ToList();
                    // Both alerts stay active because neither has been deleted yet. The test
                    // relies on the server listing them in posting order, so `active[0]` is
                    // "Printer offline".
                    Assert.Equal(2, active.Count);
                    Alert posted = client.GetAlert(active[0].Id);
                    Assert.Equal("Printer offline", posted.Title);
                    // The alert never set `AgentId`; the server fills it in from the credentials
                    // that posted it.
                    Assert.Equal(config.Credentials.Id, posted.AgentId);

                    // The first alert is removed through its `SourceUniqueId` and the second
                    // through its id, so both delete paths must work for the list to end up empty.
                    client.DeleteAlertBySourceUniqueId(posted);
                    client.DeleteAlert(active[1]);
                    Assert.Empty(client.GetAllActiveAlerts());

                    AlertAgent agent = client.GetAlertAgent();
                    agent.DisplayName = "Print agent";
                    client.PutAlertAgent(agent);
                    Assert.Equal("Print agent", client.GetAlertAgent().DisplayName);

                    WebsiteMonitoring website = client.GetAllWebMonitoringDefinition().Single();
                    Assert.Equal("Print API", website.DisplayName);
                    Assert.Equal("https://labhost/api/print/IsAlive", website.URL);
                    Assert.Equal(Guid.Parse("6f1c2a3e-4b5d-4e6f-8a9b-0c1d2e3f4a5b"), website.UniqueId);
                    Assert.Equal(WebsiteType.HTTPS, website.Type);
                    client.UploadWebsiteLatency(new[] { new WebsiteLatency { URL = "http://127.0.0.1/", ResponseTime = 12, Timestamp = DateTimeOffset.Now } });
                    // `State()` exposes the server's stored JSON, which shows the uploaded latency
                    // was received with its `ResponseTime` unchanged.
                    Assert.Equal(12, (int)server.State()["websiteLatency"][0]["ResponseTime"]);
                }
            }
        }

        [Fact]
        public void ServerInventoryClientQueriesTheInventoryAndNeedsItsCredential()
        {
            using (var server = new ManagementServerProcess())
            {
                // This client takes a user name and secret directly instead of a stored
                // credential.
                using (var client = new ServerInventoryClient(server.Url, server.Url, "inventory-reader", "inventory-secret"))
                {
                    ProductInstance instance = client.GetClientByServerAndCacheName("labhost", "LABCACHE");
                    Assert.Equal(7, instance.Id);
                    Assert.Equal("/data/in", client.GetFolderMonitoringInformation("labhost", "1").Single().Directory);
                    Assert.Equal("ATLASPrintService", client.GetAllSericeByInstance(instance).Single().Name);
                    // A fresh server has no alert agents, because this test registers none.
                    Assert.Empty(client.GetAllAlertAgent());
                    // A host that has no matching product instance makes the lookup throw rather
                    // than return null.
                    Assert.ThrowsAny<Exception>(() => client.GetClientByServerAndCacheName("otherhost", "LABCACHE"));
                }
                // Login happens inside the constructor, so a wrong secret fails at construction
                // with a message beginning "Auth login failed".
                Assert.StartsWith("Auth login failed", Assert.ThrowsAny<Exception>(() => new ServerInventoryClient(server.Url, server.Url, "inventory-reader", "wrong", Logger)).Message);
            }
        }

        private static ClientConfiguration RegisteredService(ManagementServerProcess server)
        {
            var config = new ClientConfiguration(server.Url, "SdkTestService", SERVICE_TYPE.ATLAS_PRINT, server.Url);
            using (var client = new ManagedServiceClient(config, Logger))
            {
                // On a fresh server, a lookup with id 0 reports `SERVICE_NOT_FOUND`. That confirms
                // the registration below creates the service.
                Assert.Equal(CONSTANTS.SERVICE_NOT_FOUND, client.RetrieveServiceId("SdkTestService", "labhost", 0));
                config.Credentials = client.RegisterNewService(new ServiceRuntimeInfo { ServiceName = "SdkTestService", Hostname = "labhost", Version = "1.0.0.0" });
            }
            // The registering client is already disposed here; only the configuration and its
            // credentials carry over to the caller.
            return config;
        }

        [Fact]
        public void ManagedServiceClientLogsInAgainWhenItsTokenExpiresAndReads404AsNothing()
        {
            using (var server = new ManagementServerProcess())
            {
                ClientConfiguration config = RegisteredService(server);
                using (var client = new ManagedServiceClient(config, Logger))
                {
                    Assert.Null(client.CheckUpdate());
                    // Passing the registered id returns that same id, so the lookup finds the
                    // existing service.
                    Assert.Equal(config.Credentials.Id, client.RetrieveServiceId("SdkTestService", "labhost", config.Credentials.Id));
                    // One token request served the constructor's login and both calls above.
                    Assert.Equal(1, server.Calls("/connect/token"));

                    // Moving the private `_loginTime` back an hour makes the client treat its
                    // token as expired. If the field were renamed, `GetField` would return null
                    // and this line would throw.
                    typeof(ManagedServiceClient).GetField("_loginTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(client, DateTime.Now.AddHours(-1));
                    client.PostManagedServiceState(new ManagedServiceState { ServiceId = config.Credentials.Id, State = SERVICE_STATE.RUNNING, Timestamp = DateTimeOffset.Now });
                    // The second token request shows the post logged in again before sending.
                    Assert.Equal(2, server.Calls("/connect/token"));

                    // The serializer is set up before the log upload, which uses it.
                    ManagedServiceClient.SetupProtobufSerializer();
                    client.PostServerLogEventsAsync(new[] { new ServerLogEvent { Message = "printed", Timestamp = DateTimeOffset.Now } }).Wait();
                    Assert.Equal(1, server.Count("logUploads"));
                }

                // Refused credentials put a client built without a logger in offline mode.
                var refused = new ClientConfiguration(server.Url, "SdkTestService", SERVICE_TYPE.ATLAS_PRINT, server.Url) { Credentials = new ClientCredential { Id = config.Credentials.Id, OAuthClientId = config.Credentials.OAuthClientId, OAuthClientSecret = "wrong" } };
                using (new ManagedServiceClient(refused))
                    Assert.True(refused.OfflineMode);

                var heartbeat = new HeartbeatService(config, new ServiceSubsystem { Id = 1, Type = SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER, DisplayName = "listener" }, Logger);
                heartbeat.SendHeartBeat(SUBSYSTEM_STATE.RUNNING, "beat");
                // `WaitFor` polls until the condition holds or its timeout passes and returns
                // whether it held. A single `SendHeartBeat` yields exactly one matching state.
                Assert.True(Hosts.WaitFor(() => server.Count("subsystemStates", s => (string)s["Description"] == "beat") == 1, 10));
                using (var stop = new CancellationTokenSource())
                {
                    heartbeat.SetAutoPulseStatus(SUBSYSTEM_STATE.RUNNING, "pulse");
                    heartbeat.StartAutoPulse(stop.Token, 100);
                    // With a 100 interval, at least two "pulse" states show the pulse repeats on
                    // its own. Cancelling the token then ends it.
                    Assert.True(Hosts.WaitFor(() => server.Count("subsystemStates", s => (string)s["Description"] == "pulse") >= 2, 10));
                    stop.Cancel();
                }
                // Dispose ends a pulse that waits for its next beat at once.
                heartbeat.StartAutoPulse(CancellationToken.None, 60000);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                heartbeat.Dispose();
                // The pulse is waiting out a 60000 interval, so finishing well under 5 s shows
                // `Dispose` does not wait for the next beat.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
                // The static call needs only the configuration, so it works after the heartbeat
                // object is disposed.
                HeartbeatService.SendServiceState(config, SERVICE_STATE.STOPPED, "stopped by test");
                Assert.Equal(1, server.Count("serviceStates", s => (string)s["Description"] == "stopped by test"));
            }
        }

        [Fact]
        public void LogRepositorySavesReadsAndDeletesEvents()
        {
            // A unique temporary file name keeps each run's SQLite database separate.
            string connection = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db") + ";Version=3;";
            using (var creator = new TableCreator(Logger, connection))
                creator.CreateBaseTables();
            using (var repository = new LogRepository(connection, Logger))
            {
                repository.SaveEvents(new[] { new ServerLogEvent { Message = "one" }, new ServerLogEvent { Message = "two" } }).Wait();
                // The cutoff is one minute ahead, so both events just saved fall before it. A
                // cutoff one minute back returns none. Each row stores its event as JSON in
                // `Data`.
                var rows = repository.RetrievePastEventsDapperAsync(DateTime.UtcNow.AddMinutes(1)).Result.ToList();
                Assert.Equal(new[] { "one", "two" }, rows.Select(r => JObject.Parse(r.Data)["Message"].ToString()));
                Assert.Empty(repository.RetrievePastEventsDapperAsync(DateTime.UtcNow.AddMinutes(-1)).Result);

                repository.DeletePastEventsDapperAsync(rows.Take(1)).Wait();
                // After the first row is deleted, the typed retrieval path sees only "two".
                Assert.Equal("two", repository.RetrievePastEventsAsync(DateTime.UtcNow, CancellationToken.None).Result.Single().Message);
                Assert.Empty(repository.RetrievePastEventsAsync(DateTime.UtcNow.AddMinutes(-1), CancellationToken.None).Result);
                // The vacuum runs after the deletes, on the same open repository.
                repository.VaccuumDatabase();
            }
        }

        [Fact]
        public void InstrumentationHostKeepsTheNewestErrorsAndRefusesAnUnsignedUpdate()
        {
            using (var server = new ManagementServerProcess())
            {
                ClientConfiguration config = RegisteredService(server);
                config.EmergencyNotification = new ServiceNotification();
                var runtime = new ServiceRuntimeInfo { ServiceName = "SdkTestService", Version = "1.0.0.0", InstallPath = Path.Combine(Hosts.BuildDir, "ATLASPrintService.exe") };
                var host = new InstrumentationHost(runtime, config, Logger, CancellationToken.None);

                for (int i = 1; i <= 3; i++)
                    host.AddError(new AgentError { Message = "error " + i });
                // Three errors are added and the two newest come back, oldest first: "error 2",
                // then "error 3".
                Assert.Equal(new[] { "error 2", "error 3" }, host.RetrieveErrors(2).Select(e => e.Message));
                host.ClearErrors();
                Assert.Empty(host.RetrieveErrors());

                // An update package that carries no signature is not extracted.
                using (Package zip = Package.Open(Path.Combine(server.Dir, "update.zip"), FileMode.Create))
                using (var writer = new StreamWriter(zip.CreatePart(new Uri("/ATLASPrintService.exe.config", UriKind.Relative), "text/xml").GetStream()))
                    writer.Write("<configuration />");
                File.WriteAllText(Path.Combine(server.Dir, "updates.json"), "[{\"Id\":5,\"Version\":\"1.1.0.0\",\"IsActive\":true,\"Package\":\"update.zip\",\"ComputedFilesList\":\"a.dll\",\"ConfigFilesList\":\"\"}]");
                Assert.Null(host.RetrieveUpdate());
                // No update result is posted when the package is refused.
                Assert.Equal(0, server.Count("updateResults"));

                host.NotifyUpdateResult(new UpdateResult { UpdateId = "5", Result = UpdateResultType.SUCCESS, ResultText = "done" });
                // The result type reaches the server as its enum name, "SUCCESS".
                Assert.Equal("SUCCESS", (string)server.State()["updateResults"].Last()["State"]);
            }
        }
    }
}

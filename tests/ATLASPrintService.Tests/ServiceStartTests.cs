/*
 * Runs the built service under `mono-service` against a `ManagementServerProcess` and checks its
 * whole start and stop cycle from the server's records. Two starts must reuse one registration,
 * report running subsystems, refresh the runtime's `LastUpdate` and report STOPPED after a kill. A
 * third start, after the server's subsystem list is emptied, must delete the cached subsystem
 * file. A fourth start, without `secret.key`, must neither update nor re-register. The counts
 * asserted after each start are cumulative, so the steps must run in this order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Brividor.Management.Client.Core.Service;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Utils;
using Xunit;

namespace ATLASPrintService.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void ServiceRegistersRunsStopsReusesItsCredentialAndRefusesWithoutIt()
        {
            using (var server = new ManagementServerProcess())
            {
                // The build is copied so the config edits below leave the build output untouched.
                string dir = Hosts.CopyBuild("*.dll", "*.exe", "*.config");
                int port = Hosts.FreePort();
                // Pointing the listener at a free port and both service URLs at the local server
                // lets the test reach the service and watch its calls.
                Hosts.SetAppSettings(Path.Combine(dir, "ATLASPrintService.exe.config"),
                    "ListenerPort", port.ToString(), "APP_SERVICE_MGMT_URL", server.Url, "APP_SERVICE_AUTH_URL", server.Url);
                // The value starts as null, so the first start's `LastUpdate` only has to be
                // non-null.
                string lastUpdate = null;
                for (int start = 1; start <= 2; start++)
                {
                    // `mono-service` runs the service in the background. `WaitForExit` returns
                    // once the launcher exits, and the service's process id is left in `aps.lock`.
                    Hosts.Mono(dir, "mono-service", $"-l:{dir}/aps.lock -d:{dir} -m:ATLASPrintService ATLASPrintService.exe").WaitForExit();
                    Assert.True(Hosts.WaitFor(() => new WebClient().DownloadString($"http://127.0.0.1:{port}/api/print/IsAlive").Contains("\"isSuccessfull\":true"), 60));
                    // Running states accumulate across starts, so start 2 needs at least 2.
                    Assert.True(Hosts.WaitFor(() => server.Count("subsystemStates", s => (int)s["State"] == (int)SUBSYSTEM_STATE.RUNNING) >= start, 15));
                    // One service record after both starts shows the second start reused the
                    // stored credential instead of registering again.
                    Assert.Equal(1, server.Count("services"));
                    // The old `lastUpdate` is read as the first argument before the assignment
                    // stores the new value. The check therefore compares the previous start's
                    // value with this start's and keeps the new one for the next round.
                    Assert.NotEqual(lastUpdate, lastUpdate = (string)server.State()["services"][0]["Runtime"]["LastUpdate"]);

                    // Killing the process id from the lock file stops the service, which must
                    // report one more STOPPED state each round.
                    Process.Start("kill", File.ReadAllText(Path.Combine(dir, "aps.lock")).Trim()).WaitForExit();
                    Assert.True(Hosts.WaitFor(() => server.Count("serviceStates", s => (int)s["State"] == (int)SERVICE_STATE.STOPPED) == start, 40));
                }

                // A subsystem the server no longer lists loses its cached copy, so an offline start does not run it.
                string runtime = new ClientConfiguration(server.Url, "ATLASPrintService", SERVICE_TYPE.ATLAS_PRINT, server.Url).RuntimeDirectory;
                string cached = Path.Combine(runtime, CONSTANTS.SUBSYSTEM_DIRECTORY, "subsystems_ATLAS Print Service Listener.json");
                Assert.True(File.Exists(cached));
                File.WriteAllText(Path.Combine(server.Dir, "subsystems.json"), "[]");
                Hosts.Mono(dir, "mono-service", $"-l:{dir}/aps.lock -d:{dir} -m:ATLASPrintService ATLASPrintService.exe").WaitForExit();
                Assert.True(Hosts.WaitFor(() => !File.Exists(cached), 60));
                // With no listener to set it, the refresh interval stays the configured 30 s.
                int listRequests = server.Calls("/subsystem -> ");
                // The request count is captured first, and no further list request may appear
                // while waiting.
                Assert.False(Hosts.WaitFor(() => server.Calls("/subsystem -> ") > listRequests, 5));
                Process.Start("kill", File.ReadAllText(Path.Combine(dir, "aps.lock")).Trim()).WaitForExit();
                // This third STOPPED state belongs to the offline-subsystem start.
                Assert.True(Hosts.WaitFor(() => server.Count("serviceStates", s => (int)s["State"] == (int)SERVICE_STATE.STOPPED) == 3, 40));

                // Known to the server but without its stored credential, the service refuses to start.
                File.Delete(Path.Combine(runtime, "secret.key"));
                Hosts.Mono(dir, "mono-service", $"-l:{dir}/aps.lock -d:{dir} -m:ATLASPrintService ATLASPrintService.exe").WaitForExit();
                // A count of 4 shows this fourth start reached the service lookup.
                Assert.True(Hosts.WaitFor(() => server.Calls("service/search") == 4, 30));
                // Neither another runtime update nor a second registration POST may follow, so the
                // start stops after finding the service.
                Assert.False(Hosts.WaitFor(() => server.Calls("/runtime") == 3 || server.Calls("POST /api/v1/service ") == 2, 5));
                Assert.Equal(1, server.Count("services"));
            }
        }
    }
}

/*
 * Starts the helper programs the service tests run against, each in its own temp folder with a
 * fresh port. CopyBuild and FreePort are used by field initializers, so a helper's folder and port
 * are ready before its constructor starts the program under mono through Mono. That constructor
 * then polls the collected output with WaitFor until a "listening" line appears.
 * ManagementServerProcess also moves the machine's credential file aside for the server's lifetime
 * and puts it back in Dispose. Tests read a helper's effects through its output lines and the JSON
 * state file it writes in its copy folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

// The service tests share the machine's service folders and printer: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ATLASPrintService.Tests
{
    /// <summary>Starts the programs the tests run against, each from its own copy in a temp folder.</summary>
    public static class Hosts
    {
        /// <summary>
        /// The test assembly's folder, where the built programs and their dependencies are copied
        /// from.
        /// </summary>
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is stopped again so
        /// that the program started next can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The "N" GUID format gives 32 hex digits, so each call gets a new folder. File.Copy does
        /// not overwrite, so two patterns matching the same file throw IOException.
        /// </summary>
        public static string CopyBuild(params string[] patterns)
        {
            string dir = Path.Combine(Path.GetTempPath(), "aps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string pattern in patterns)
                foreach (string file in Directory.GetFiles(BuildDir, pattern))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        /// <summary>Runs a program with Mono's settings; its output lines are collected in output.</summary>
        public static Process Mono(string dir, string program, string arguments, ConcurrentQueue<string> output = null)
        {
            // Output can only be redirected when UseShellExecute is false.
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all makes Mono ignore case and backslashes in paths, so Windows-style
            // paths in the copied programs resolve on Linux.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["SystemRoot"] = dir;
            var process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine, so no early line is missed. A
            // null Data marks the end of the stream, and with no queue given the lines are
            // dropped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) output?.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>Sets appSettings keys of a .config file.</summary>
        public static void SetAppSettings(string configFile, params string[] keyValues)
        {
            XDocument config = XDocument.Load(configFile);
            // keyValues holds pairs: even index key, odd index value, e.g. ("ListenerPort",
            // "5000"). A missing key makes First throw, and an odd count overruns the array.
            for (int i = 0; i < keyValues.Length; i += 2)
                config.Root.Element("appSettings").Elements("add").First(e => (string)e.Attribute("key") == keyValues[i]).SetAttributeValue("value", keyValues[i + 1]);
            config.Save(configFile);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks every 250 ms until the time runs out. A condition that throws counts as not
            // yet true, so a file still being written is simply read again later.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            {
                try { if (condition()) return true; } catch (Exception) { }
            }
            return false;
        }
    }

    public class ManagementServerProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Field initializers run before the constructor body, so the copy and the port exist when
        /// the server is started.
        /// </summary>
        public readonly string Dir = Hosts.CopyBuild("ManagementServer.exe", "Newtonsoft.Json.dll", "Brividor.Management.Shared.Models.dll", "protobuf-net.dll", "*.json");
        public readonly int Port = Hosts.FreePort();

        public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();
        // The services started against this server store their credential in the machine's own folder: keep the one found there,
        // and start without it, since another server's credential is refused here.
        private readonly string _secret = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor", "ATLASPrintService", "secret.key");
        private readonly byte[] _savedSecret;

        public ManagementServerProcess()
        {
            // The saved bytes are null when no credential existed, which tells Dispose to delete
            // rather than restore.
            _savedSecret = File.Exists(_secret) ? File.ReadAllBytes(_secret) : null;
            File.Delete(_secret);
            _process = Hosts.Mono(Dir, "mono", "ManagementServer.exe " + Port, Output);
            // The result of the wait is ignored: after 20 seconds the constructor returns even if
            // the server never reported listening.
            Hosts.WaitFor(() => Output.Any(l => l.Contains("listening")), 20);
        }

        public int Calls(string route)
        {
            // Counts every output line that contains the route as a substring, so a route that is
            // a prefix of another also counts the longer one's lines.
            return Output.Count(l => l.Contains(route));
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public JObject State()
        {
            string file = Path.Combine(Dir, "state.json");
            // Before the server has written state.json, an empty object stands for empty state.
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        public int Count(string list, Func<JToken, bool> where = null)
        {
            // A list missing from the state counts as 0, and a null filter counts every entry.
            return State()[list]?.Count(where ?? (_ => true)) ?? 0;
        }

        public void Dispose()
        {
            // The server is killed before the credential is restored, so it cannot write the file
            // again afterwards.
            _process.Kill();
            if (_savedSecret != null)
                File.WriteAllBytes(_secret, _savedSecret);
            else
                File.Delete(_secret);
        }
    }
}

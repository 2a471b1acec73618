// Stand-in for WMI (System.Management): Mono's System.Management throws NotImplementedException.
// It answers the project's own queries from this machine: Win32_Process (from /proc),
// Win32_ComputerSystem, Win32_Service (running mono-service processes), Win32_Printer (the CUPS
// queues) and StdRegProv EnumKey (Mono's registry).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The scope path is ignored, so every query reads this machine, while System.Management
        /// connects to the machine and namespace that the path names.
        /// </summary>
        public ManagementScope(string path) { }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { ClassName = path; }
        public string ClassName { get; }
    }

    public class ObjectGetOptions { }

    public class PropertyData
    {
        public PropertyData(object value) { Value = value; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly IDictionary<string, object> _values;
        internal PropertyDataCollection(IDictionary<string, object> values) { _values = values; }
        public PropertyData this[string name]
        {
            get
            {
                if (!_values.ContainsKey(name))
                    throw new ManagementException("Not found: " + name);
                return new PropertyData(_values[name]);
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly IDictionary<string, object> Values;
        internal ManagementBaseObject(IDictionary<string, object> values) { Values = values; }
        public object this[string name] { get { return Properties[name].Value; } }
        public PropertyDataCollection Properties { get { return new PropertyDataCollection(Values); } }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values) { }

        /// <summary>Win32_Process.GetOwner: fills { user, domain } and returns 0.</summary>
        public virtual object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner" || !Values.ContainsKey("ProcessId"))
                throw new ManagementException("Invalid method: " + methodName);
            string uid = File.ReadAllLines("/proc/" + Values["ProcessId"] + "/status")
                .First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            string user = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
                .Where(f => f.Length > 2 && f[2] == uid).Select(f => f[0]).FirstOrDefault() ?? uid;
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly ManagementPath _path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(new Dictionary<string, object>()) { _path = path; }

        /// <summary>StdRegProv.EnumKey(hive, key, out names): 0 with the sub key names, 2 when the key is missing.</summary>
        public override object InvokeMethod(string methodName, object[] args)
        {
            if (_path.ClassName != "StdRegProv" || methodName != "EnumKey")
                throw new ManagementException("Invalid method: " + methodName);
            RegistryHive hive = (RegistryHive)unchecked((int)Convert.ToUInt32(args[0]));
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = root.OpenSubKey(((string)args[1]).Replace(@"\\", @"\")))
            {
                if (key == null)
                    return 2u;
                args[2] = key.GetSubKeyNames();
                return 0u;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(_items.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator _inner;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { _inner = inner; }
            public ManagementBaseObject Current { get { return _inner.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return _inner.MoveNext(); }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { _inner.Dispose(); }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only SELECT * FROM a class with at most one WHERE property = value test is understood.
        /// Other WQL, such as property lists, AND or LIKE, throws ManagementException here, where
        /// WMI would run it.
        /// </summary>
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*['""]?([^'""]*)['""]?)?\s*$", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string query) { _query = query; }
        public ManagementObjectSearcher(string scope, string query) { _query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Query.Match(_query);
            if (!m.Success)
                throw new ManagementException("Invalid query: " + _query);
            IEnumerable<Dictionary<string, object>> rows;
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "WIN32_PROCESS": rows = Processes(); break;
                case "WIN32_COMPUTERSYSTEM": rows = ComputerSystem(); break;
                case "WIN32_SERVICE": rows = Services(); break;
                case "WIN32_PRINTER": rows = Printers(); break;
                default: throw new ManagementException("Invalid class: " + m.Groups[1].Value);
            }
            if (m.Groups[2].Success)
                rows = rows.Where(r => r.ContainsKey(m.Groups[2].Value)
                    && string.Equals(Convert.ToString(r[m.Groups[2].Value]), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
        }

        public void Dispose() { }

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "readlink")]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length > 0 ? System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid))
                    continue;
                string[] args;
                string exe;
                try
                {
                    args = File.ReadAllText(dir + "/cmdline").Split('\0');
                    exe = ReadLink(dir + "/exe");
                }
                catch (Exception) { continue; }
                // A process has only these four properties here, so reading any other
                // Win32_Process property throws ManagementException, where WMI returns its value.
                yield return new Dictionary<string, object>
                {
                    { "ProcessId", pid },
                    { "Name", Path.GetFileName(args[0]) },
                    { "ExecutablePath", exe },
                    { "CommandLine", string.Join(" ", args).Trim() }
                };
            }
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystem()
        {
            string domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            bool joined = !string.IsNullOrEmpty(domain) && domain != "(none)";
            yield return new Dictionary<string, object>
            {
                { "Name", Environment.MachineName },
                { "Domain", joined ? domain : "WORKGROUP" },
                { "Workgroup", joined ? null : "WORKGROUP" }
            };
        }

        /// <summary>The services of this machine are the programs that mono-service runs.</summary>
        private static IEnumerable<Dictionary<string, object>> Services()
        {
            foreach (var process in Processes())
            {
                string[] args = ((string)process["CommandLine"]).Split(' ');
                string exe = args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !a.EndsWith("mono-service.exe"));
                if (!args.Any(a => a.EndsWith("mono-service.exe")) || exe == null)
                    continue;
                string name = Path.GetFileNameWithoutExtension(exe);
                // Stopped services are never listed and State is always Running, whereas
                // Win32_Service lists every installed service with its actual state.
                yield return new Dictionary<string, object>
                {
                    { "Name", name }, { "DisplayName", name }, { "PathName", Path.GetFullPath(exe) }, { "State", "Running" }
                };
            }
        }

        /// <summary>The CUPS queues, with the device each one writes to as its port.</summary>
        private static IEnumerable<Dictionary<string, object>> Printers()
        {
            var devices = new Dictionary<string, string>();
            try
            {
                var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-v") { RedirectStandardOutput = true, UseShellExecute = false });
                foreach (Match m in Regex.Matches(lpstat.StandardOutput.ReadToEnd(), @"^device for (\S+): (\S+)", RegexOptions.Multiline))
                    devices[m.Groups[1].Value] = m.Groups[2].Value;
                lpstat.WaitForExit();
            }
            catch (Exception ex)
            {
                throw new ManagementException("Printer query failed: " + ex.Message);
            }
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                yield return new Dictionary<string, object>
                {
                    { "Name", name }, { "Local", true }, { "PortName", devices.TryGetValue(name, out string port) ? port : null },
                    { "ServerName", null }, { "ShareName", null }
                };
            }
        }
    }
}

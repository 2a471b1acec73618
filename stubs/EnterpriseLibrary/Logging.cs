// Stand-in for Microsoft Enterprise Library Logging (not served by any registry here): the types
// RenvaVikLogging uses. It reads the loggingConfiguration section of the named file and appends each
// entry to the FileName of the rolling flat file listener that the entry's category routes to.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    public interface IConfigurationSource
    {
        object GetSection(string sectionName);
    }

    /// <summary>Reads sections of a configuration file; a relative name is found beside the program.</summary>
    public class FileConfigurationSource : IConfigurationSource
    {
        private readonly string _path;

        public FileConfigurationSource(string configurationFilepath)
        {
            _path = Path.IsPathRooted(configurationFilepath) ? configurationFilepath
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configurationFilepath);
        }

        private readonly Dictionary<string, object> _sections = new Dictionary<string, object>();

        /// <summary>Each section is read once, so changes made to it reach the writers built from this source.</summary>
        public object GetSection(string sectionName)
        {
            if (!_sections.ContainsKey(sectionName))
            {
                XElement section = XDocument.Load(_path).Root.Element(sectionName);
                // Any section found becomes LoggingSettings here, whatever its name, unlike
                // Enterprise Library, where a section comes back as its own configured section
                // type.
                _sections[sectionName] = section == null ? null : new LoggingSettings(section);
            }
            return _sections[sectionName];
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    public class TraceListenerData
    {
        public string Name { get; set; }
    }

    public class RollingFlatFileTraceListenerData : TraceListenerData
    {
        public string FileName { get; set; }
    }

    /// <summary>A category source: its switch and the listeners it writes to.</summary>
    public class TraceSourceData
    {
        public string Name { get; set; }
        public SourceLevels DefaultLevel { get; set; }
        public List<string> TraceListeners { get; } = new List<string>();
    }

    public class LoggingSettings
    {
        public LoggingSettings(XElement section)
        {
            TracingEnabled = (string)section.Attribute("tracingEnabled") != "false";
            DefaultCategory = (string)section.Attribute("defaultCategory");
            foreach (XElement add in Adds(section.Element("listeners")))
            {
                string type = (string)add.Attribute("type") ?? "";
                TraceListeners.Add(type.Contains("RollingFlatFile")
                    ? new RollingFlatFileTraceListenerData { Name = (string)add.Attribute("name"), FileName = (string)add.Attribute("fileName") }
                    : new TraceListenerData { Name = (string)add.Attribute("name") });
            }
            foreach (XElement add in Adds(section.Element("categorySources")))
            {
                var source = new TraceSourceData
                {
                    Name = (string)add.Attribute("name"),
                    DefaultLevel = (SourceLevels)Enum.Parse(typeof(SourceLevels), (string)add.Attribute("switchValue") ?? "All", true)
                };
                source.TraceListeners.AddRange(Adds(add.Element("listeners")).Select(l => (string)l.Attribute("name")));
                TraceSources.Add(source);
            }
        }

        private static IEnumerable<XElement> Adds(XElement parent)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements("add");
        }

        public bool TracingEnabled { get; set; }
        public string DefaultCategory { get; set; }
        public List<TraceListenerData> TraceListeners { get; } = new List<TraceListenerData>();
        public List<TraceSourceData> TraceSources { get; } = new List<TraceSourceData>();
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public string Message { get; set; }
        public string Title { get; set; }
        public string MachineName { get; set; }
        public string ProcessName { get; set; }
        public DateTime TimeStamp { get; set; }
        public TraceEventType Severity { get; set; } = TraceEventType.Information;
        public ICollection<string> Categories { get; set; } = new List<string>();

        public static string GetProcessName()
        {
            return Process.GetCurrentProcess().ProcessName;
        }
    }

    public class LogWriterFactory
    {
        private readonly IConfigurationSource _source;

        public LogWriterFactory(IConfigurationSource configurationSource)
        {
            _source = configurationSource;
        }

        public LogWriter Create()
        {
            return new LogWriter((LoggingSettings)_source.GetSection("loggingConfiguration"));
        }
    }

    public class LogWriter
    {
        private readonly LoggingSettings _settings;

        public LogWriter(LoggingSettings settings)
        {
            _settings = settings;
        }

        public bool IsLoggingEnabled()
        {
            return _settings.TracingEnabled;
        }

        /// <summary>Appends the entry once to each file listener of its categories whose switch lets it through.</summary>
        public void Write(LogEntry entry)
        {
            var files = new HashSet<string>();
            foreach (string category in entry.Categories)
            {
                TraceSourceData source = _settings.TraceSources.FirstOrDefault(s => s.Name == category)
                    ?? _settings.TraceSources.FirstOrDefault(s => s.Name == _settings.DefaultCategory);
                if (source == null || (source.DefaultLevel & (SourceLevels)entry.Severity) == 0)
                    continue;
                foreach (var listener in _settings.TraceListeners.OfType<RollingFlatFileTraceListenerData>())
                {
                    if (source.TraceListeners.Contains(listener.Name))
                        files.Add(listener.FileName);
                }
            }
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Every entry gets this one fixed line format and the file never rolls over,
                // unlike Enterprise Library, whose rolling flat file listener writes through its
                // configured formatter and rolls the file by size or interval.
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}: {4}{5}",
                    entry.TimeStamp, string.Join(",", entry.Categories), entry.MachineName, entry.ProcessName, entry.Message, Environment.NewLine));
            }
        }
    }
}

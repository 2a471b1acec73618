/*
 * Wraps an Enterprise Library LogWriter behind the ILogger interface. The constructor loads the
 * logging configuration from a file, points the rolling flat-file listener at a log file under the
 * common application data folder, and then builds the writer so it uses that path. A single
 * LogEntry is reused for every message, and all public level methods funnel into Write, which
 * fills that entry and sends it under a lock. The exception overloads first expand the exception
 * into a multi-line text.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;

using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using RenvaVik.Common.Resources;

namespace RenvaVik.ExceptionHandling
{
    public class RenvaVikLogging : ILogger
    {
        /// <summary>
        /// Static, so the lock is shared by all instances even though each instance owns its own
        /// entry.
        /// </summary>
        private static readonly object _objLock = new object();

        private LogWriter _logger;
        private LogEntry _loggerEntry;

        [ExcludeFromCodeCoverage]
        public RenvaVikLogging()
        {
            IConfigurationSource configurationSource = new FileConfigurationSource("ATLASPrintService.ExceptionHandling.config");

            var loggingSetting = configurationSource.GetSection("loggingConfiguration") as LoggingSettings;
            // Listener names are matched ignoring case and spaces, so "Rolling Flat File Trace
            // Listener" matches.
            var tracelistenerData = from t in loggingSetting.TraceListeners
                                    where t.Name.ToLower().Replace(" ", string.Empty) == "rollingflatfiletracelistener"
                                    select t;

            // First throws InvalidOperationException if no listener matched.
            var rollingFlatFileTraceListenerData = tracelistenerData.First() as RollingFlatFileTraceListenerData;

            // The file name has to be set before the writer is created, because the factory reads
            // the configuration at Create.
            rollingFlatFileTraceListenerData.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sample Vendor\\" + RenvaVikResources.ServiceName) + "\\ATLASPrintService.log";
            _logger = new LogWriterFactory(configurationSource).Create();

            _loggerEntry = new LogEntry() { MachineName = Environment.MachineName, ProcessName = LogEntry.GetProcessName(), Title = "Renvavik Logging" };
        }

        public object getLogWriter()
        {
            return _logger;
        }

        private void Write(string message, string Category)
        {
            lock (_objLock)
            {
                // When logging is disabled the shared entry is left untouched.
                if (_logger.IsLoggingEnabled())
                {
                    _loggerEntry.TimeStamp = DateTime.Now;
                    _loggerEntry.Message = message;
                    // Clearing first keeps each write to exactly one category instead of piling up
                    // categories from earlier calls.
                    _loggerEntry.Categories.Clear();
                    _loggerEntry.Categories.Add(Category);

                    _logger.Write(_loggerEntry);
                }
            }
        }

        /// <summary>
        /// Fatal writes under the same Error category as Error, so the two cannot be told apart in
        /// the log.
        /// </summary>
        public void Fatal(string message)
        {
            this.Write(message, LogCategory.Error.ToString());
        }

        public void Fatal(Exception ex, string message)
        {
            this.Write(GetExceptionDetails(ex, message), LogCategory.Error.ToString());
        }

        public void Error(string message)
        {
            this.Write(message, LogCategory.Error.ToString());
        }

        public void Error(Exception ex, string message)
        {
            this.Write(GetExceptionDetails(ex, message), LogCategory.Error.ToString());
        }

        public void Verbose(string message)
        {
            // A literal category name, not taken from LogCategory.
            this.Write(message, "Verbose");
        }

        public void Warning(string message)
        {
            this.Write(message, LogCategory.Warning.ToString());
        }

        public void LogMessage(string message, LogCategory category = LogCategory.Information)
        {
            this.Write(message, category.ToString());
        }

        /// <summary>
        /// Builds the given message, a header, the exception message, then the stack trace and
        /// source. Only one level of inner exception is included, with its own message and stack
        /// trace placed before the outer stack trace.
        /// </summary>
        private string GetExceptionDetails(Exception ex, string message)
        {
            StringBuilder st = new StringBuilder();
            st.AppendLine(message);
            st.AppendLine("Error Details: ");
            st.AppendLine("--------------------------");
            st.AppendLine(ex.Message);
            if (ex.InnerException != null)
            {
                st.AppendLine("Inner Exception Details:");
                st.AppendLine(ex.InnerException.Message);

                st.AppendLine("Stack Trace:");
                st.AppendLine(ex.InnerException.StackTrace);
            }

            st.AppendLine("Stack Trace:");
            st.AppendLine(ex.StackTrace);
            st.Append("Source: ");
            st.AppendLine(ex.Source);
            return st.ToString();
        }
    }
}

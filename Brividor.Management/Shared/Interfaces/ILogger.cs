/*
 * Logging contract with per-severity methods, Fatal and Error overloads that take an exception,
 * and LogMessage, whose category defaults to Information.
 */
using Brividor.Management.Shared.Models.Enums;

namespace Brividor.Management.Shared.Interfaces
{
    public interface ILogger
    {
        /// <summary>
        /// Returns the underlying writer as a plain object, so callers must cast it to use it.
        /// </summary>
        object getLogWriter();
        void Fatal(string message);
        void Fatal(System.Exception ex, string message);
        void Error(string message);
        void Error(System.Exception ex, string message);
        void Verbose(string message);
        void Warning(string message);
        void LogMessage(string message, LogCategory category = LogCategory.Information);
    }
}

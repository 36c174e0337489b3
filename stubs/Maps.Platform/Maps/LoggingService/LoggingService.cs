// Stand-in for the logging service: writes each entry, with its level, originator and exception, to the trace listeners.
using System;
using System.Diagnostics;
using Maps.Common.Services;

namespace Maps.LoggingService
{
    public class LoggingService : ILoggingService
    {
        public void LogTrace(string message, Originator originator) => Write("TRACE", message, originator, null);

        public void LogInfo(string message, Originator originator) => Write("INFO", message, originator, null);

        public void LogWarning(string message, Originator originator = Originator.UI, Exception exception = null) => Write("WARNING", message, originator, exception);

        public void LogError(string message, Originator originator, Exception exception = null) => Write("ERROR", message, originator, exception);

        private static void Write(string level, string message, Originator originator, Exception exception)
        {
            Trace.WriteLine($"{DateTime.Now:O} {level} [{originator}] {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");
        }
    }
}

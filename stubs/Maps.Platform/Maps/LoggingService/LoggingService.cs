// Stand-in for the logging service: writes each entry, with its level, originator and exception, to the trace listeners
// and to the day's log file in the logs folder (which the bug report packs).
using System;
using System.Diagnostics;
using System.IO;
using Maps.Common.Services;

namespace Maps.LoggingService
{
    public class LoggingService : ILoggingService
    {
        private readonly string logFolder;

        public LoggingService(string logFolder)
        {
            this.logFolder = logFolder;
        }

        public void LogTrace(string message, Originator originator) => Write("TRACE", message, originator, null);

        public void LogInfo(string message, Originator originator) => Write("INFO", message, originator, null);

        public void LogWarning(string message, Originator originator = Originator.UI, Exception exception = null) => Write("WARNING", message, originator, exception);

        public void LogError(string message, Originator originator, Exception exception = null) => Write("ERROR", message, originator, exception);

        private void Write(string level, string message, Originator originator, Exception exception)
        {
            string line = $"{DateTime.Now:O} {level} [{originator}] {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}";
            Trace.WriteLine(line);
            lock (this)
            {
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(Path.Combine(logFolder, $"Maps-{DateTime.Today:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
    }
}

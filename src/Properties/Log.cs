/*
 * Static helpers that send UI log messages to the logging service and tag each one with the UI
 * originator; warnings and errors can also carry an optional exception.
 */
using Maps.Common.Services;
using Maps.Common.Services.LoggingService;
using System;
using System.Runtime.CompilerServices;

namespace Maps.UI.Properties
{
    internal static class Log
    {
        /// <summary>
        /// The service is looked up through MapsServices on every access rather than cached, so
        /// each log call resolves it again.
        /// </summary>
        private static ILoggingService loggingService
        {
            get
            {
                return MapsServices.GetService<ILoggingService>();
            }
        }

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.UI);
        }

        public static void Warning(string logMessage, Exception exception = null)
        {
            loggingService.LogWarning(logMessage, Originator.UI, exception);
        }

        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.UI, exception);
        }
    }
}

// Stand-in for the plug-in framework's static log: passes each message to the registered logging service.
using System;
using Maps.Common.Services;

namespace Maps.Plugins.Services
{
    public static class Log
    {
        public static void Info(string message) => MapsServices.GetService<ILoggingService>()?.LogInfo(message, Originator.Plugin);

        public static void Warning(string message, Exception exception = null) => MapsServices.GetService<ILoggingService>()?.LogWarning(message, Originator.Plugin, exception);

        public static void Error(string message, Exception exception = null) => MapsServices.GetService<ILoggingService>()?.LogError(message, Originator.Plugin, exception);
    }
}

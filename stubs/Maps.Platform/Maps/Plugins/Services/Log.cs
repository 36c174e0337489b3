// Stand-in for the plug-in framework's static log: passes each message, tagged with the calling file or object, to
// the registered logging service.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Maps.Common.Services;

namespace Maps.Plugins.Services
{
    public static class Log
    {
        public static void Info(string message, [CallerFilePath] string callerFilePath = null)
        {
            MapsServices.GetService<ILoggingService>()?.LogInfo(Tag(callerFilePath, message), Originator.Plugin);
        }

        public static void Warning(string message, Exception exception = null, [CallerFilePath] string callerFilePath = null)
        {
            MapsServices.GetService<ILoggingService>()?.LogWarning(Tag(callerFilePath, message), Originator.Plugin, exception);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string callerFilePath = null)
        {
            MapsServices.GetService<ILoggingService>()?.LogError(Tag(callerFilePath, message), Originator.Plugin, exception);
        }

        public static void Error(object sender, string message, Exception exception)
        {
            MapsServices.GetService<ILoggingService>()?.LogError($"{sender?.GetType().Name}: {message}", Originator.Plugin, exception);
        }

        private static string Tag(string callerFilePath, string message)
        {
            return string.IsNullOrEmpty(callerFilePath) ? message : $"{Path.GetFileNameWithoutExtension(callerFilePath.Replace('\\', '/'))}: {message}";
        }
    }
}

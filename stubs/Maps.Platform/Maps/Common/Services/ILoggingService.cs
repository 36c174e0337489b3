// Stand-in for the plug-in framework's logging service interface.
using System;

namespace Maps.Common.Services
{
    public interface ILoggingService
    {
        void LogTrace(string message, Originator originator);

        void LogInfo(string message, Originator originator);

        void LogWarning(string message, Originator originator = Originator.UI, Exception exception = null);

        void LogError(string message, Originator originator, Exception exception = null);
    }
}

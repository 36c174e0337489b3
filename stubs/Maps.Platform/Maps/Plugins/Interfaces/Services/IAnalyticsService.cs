// Stand-in for the plug-in framework's usage analytics: the current provider, which may be replaced at run time.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IAnalyticsService
    {
        IAnalyticsProvider Current { get; }

        event EventHandler AnalyticsProviderChanged;
    }
}

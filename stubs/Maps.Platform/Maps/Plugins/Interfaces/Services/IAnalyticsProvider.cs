// Stand-in for the plug-in framework's usage analytics provider: reports when it or its status changes.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IAnalyticsProvider
    {
        event EventHandler ProviderChanged;

        event EventHandler StatusChanged;
    }
}

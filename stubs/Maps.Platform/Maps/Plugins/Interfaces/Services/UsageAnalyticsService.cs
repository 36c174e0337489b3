// Stand-in for the plug-in framework's usage analytics: keeps the provider it is given (none at first) and
// reports a new one.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class UsageAnalyticsService : IAnalyticsService
    {
        private IAnalyticsProvider current;

        public IAnalyticsProvider Current
        {
            get => current;
            set
            {
                if (!ReferenceEquals(current, value))
                {
                    current = value;
                    AnalyticsProviderChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler AnalyticsProviderChanged;
    }
}

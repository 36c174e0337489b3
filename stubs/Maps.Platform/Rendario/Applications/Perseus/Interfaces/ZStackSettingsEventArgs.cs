// Stand-in for the application core's event arguments carrying the changed z-stack browser settings.
using System;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ZStackSettingsEventArgs : EventArgs
    {
        public ZStackSettingsEventArgs(ZStackBrowserSettings settings)
        {
            Settings = settings;
        }

        public ZStackBrowserSettings Settings { get; }
    }
}

// Stand-in for the plug-in framework's automatic update. There is no update server, so no newer version is ever
// ready and Update has nothing to install.
using System;

namespace Maps.Plugins.Interfaces.Services.AutoUpdateService
{
    public class AutoUpdater : IAutoUpdateService
    {
        public bool IsUpdateReady => NewVersion != null;

        public Version NewVersion => null;

        public event EventHandler IsUpdateReadyChanged
        {
            add { }
            remove { }
        }

        public void Update()
        {
            throw new InvalidOperationException("No update is available.");
        }
    }
}

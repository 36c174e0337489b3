// Stand-in for the plug-in framework's automatic update: whether a newer version is ready, and installing it.
using System;

namespace Maps.Plugins.Interfaces.Services.AutoUpdateService
{
    public interface IAutoUpdateService
    {
        bool IsUpdateReady { get; }

        Version NewVersion { get; }

        event EventHandler IsUpdateReadyChanged;

        void Update();
    }
}

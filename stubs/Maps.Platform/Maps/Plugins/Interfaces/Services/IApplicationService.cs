// Stand-in for the plug-in framework's view of the running program: version, mode, disk space, closing.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IApplicationService
    {
        Version Version { get; }

        bool IsOfflineViewer { get; }

        bool IsOfflinePlugin { get; }

        event EventHandler Closing;

        event EventHandler CurrentProjectChanging;

        /// <summary>Free bytes on the drive of the project data folder.</summary>
        long GetAvailableDiskSpace();
    }
}

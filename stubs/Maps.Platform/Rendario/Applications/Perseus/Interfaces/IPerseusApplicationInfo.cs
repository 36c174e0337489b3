// Stand-in for the application core's facts about the running application.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplicationInfo
    {
        /// <summary>True when the program runs as the offline viewer, without a microscope.</summary>
        bool IsOfflineViewer { get; }

        /// <summary>The name of the microscope platform, "Offline" without one.</summary>
        string CurrentPlatform { get; }

        Version Version { get; }
    }
}

// Stand-in for the application core's facts about the running application.
using System;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.App
{
    public class PerseusApplicationInfo : IPerseusApplicationInfo
    {
        public PerseusApplicationInfo(bool isOfflineViewer, string currentPlatform, Version version)
        {
            IsOfflineViewer = isOfflineViewer;
            CurrentPlatform = currentPlatform;
            Version = version;
        }

        public bool IsOfflineViewer { get; }

        public string CurrentPlatform { get; }

        public Version Version { get; }
    }
}

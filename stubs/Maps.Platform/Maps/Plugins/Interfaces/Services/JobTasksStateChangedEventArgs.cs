// Stand-in for the plug-in framework's notice that background tasks of a layer started or stopped.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class JobTasksStateChangedEventArgs : EventArgs
    {
        public JobTasksStateChangedEventArgs(Guid layerGuid, bool tasksRunning)
        {
            LayerGuid = layerGuid;
            TasksRunning = tasksRunning;
        }

        public Guid LayerGuid { get; }

        public bool TasksRunning { get; }
    }
}

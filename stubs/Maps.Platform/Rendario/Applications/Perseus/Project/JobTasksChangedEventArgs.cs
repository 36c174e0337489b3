// Stand-in for the application core's notice that a layer's background tasks changed (an empty Guid: any layer).
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class JobTasksChangedEventArgs : EventArgs
    {
        public JobTasksChangedEventArgs(Guid layerGuid)
        {
            LayerGuid = layerGuid;
        }

        public Guid LayerGuid { get; }
    }
}

// Stand-in for the application core's register of background tasks by layer.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public interface IJobTaskServiceHandler
    {
        event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

        event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;

        IList<IJobTask> GetBackgroundLayerTasks(ILayer layer);
    }
}

// Stand-in for the application core's register of background tasks: the stand-in core runs none, so every layer has an empty list.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class JobTaskServiceHandler : IJobTaskServiceHandler
    {
        public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged
        {
            add { }
            remove { }
        }

        public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer)
        {
            return new List<IJobTask>();
        }
    }
}

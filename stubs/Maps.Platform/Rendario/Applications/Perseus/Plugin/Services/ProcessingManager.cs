// Stand-in for the application core's manager of the external processing service: no such service is reachable from the stand-in, so it is unavailable, unused and has no task groups.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProcessingManager : IProcessingManagerService
    {
        public event EventHandler<bool> UseProcessingServiceChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<BaseTypes.EventArgs<bool>> AvailabilityChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<BaseTypes.EventArgs<ITaskGroupInfo>> TaskGroupAdded
        {
            add { }
            remove { }
        }

        public event EventHandler<BaseTypes.EventArgs<ITaskGroupInfo>> TaskGroupRemoved
        {
            add { }
            remove { }
        }

        public event EventHandler<BaseTypes.EventArgs<ITaskInfo>> TaskProcessingChanged
        {
            add { }
            remove { }
        }

        public bool UseProcessingService => false;

        public bool IsAvailable => false;

        public IEnumerable<ITaskGroupInfo> TaskGroups => new ITaskGroupInfo[0];

        public int TaskCount => 0;

        public int AlreadyProcessedTaskCount => 0;
    }
}

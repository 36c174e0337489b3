// Stand-in for the plug-in framework's source of notifications (a job, a plug-in).
using System;

namespace Maps.Plugins.Interfaces
{
    public interface INotificationPipeline
    {
        Guid Guid { get; }

        string Name { get; }
    }
}

// Stand-in for the plug-in framework's group of background tasks of one layer.
using System;
using System.ComponentModel;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITaskGroupInfo : INotifyPropertyChanged
    {
        Guid ProjectGuid { get; }

        string ProjectName { get; }

        string LayerName { get; }

        string Identification { get; }

        string GroupTag { get; }

        string CurrentActivityDescription { get; }

        /// <summary>From 0 to 1.</summary>
        double Progress { get; }

        bool HasFailedTasks { get; }
    }
}

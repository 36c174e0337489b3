// Stand-in for the plug-in framework's group of background tasks of one layer: what it is, and its progress,
// activity and failures as they change.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Maps.Plugins.Interfaces.Services
{
    public class ProcessingTaskGroupInfo : ITaskGroupInfo
    {
        private string currentActivityDescription;
        private double progress;
        private bool hasFailedTasks;

        public ProcessingTaskGroupInfo(Guid projectGuid, string projectName, string layerName, string identification, string groupTag)
        {
            ProjectGuid = projectGuid;
            ProjectName = projectName;
            LayerName = layerName;
            Identification = identification;
            GroupTag = groupTag;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid ProjectGuid { get; }

        public string ProjectName { get; }

        public string LayerName { get; }

        public string Identification { get; }

        public string GroupTag { get; }

        public string CurrentActivityDescription
        {
            get => currentActivityDescription;
            set => Set(ref currentActivityDescription, value);
        }

        public double Progress
        {
            get => progress;
            set => Set(ref progress, value);
        }

        public bool HasFailedTasks
        {
            get => hasFailedTasks;
            set => Set(ref hasFailedTasks, value);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

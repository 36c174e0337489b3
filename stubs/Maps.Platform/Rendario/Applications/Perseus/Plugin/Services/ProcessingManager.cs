// Stand-in for the application core's manager of the external processing service: the stand-in core's processing
// service is its processing job director, so each job queued there is a task group of the current project that
// follows the job's progress, activity and failure until it leaves the queue.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProcessingManager : IProcessingManagerService
    {
        private readonly IJobDirector jobDirector;
        private readonly Func<PerseusProject> currentProject;
        private readonly Dictionary<IJob, ProcessingTaskGroupInfo> groups = new Dictionary<IJob, ProcessingTaskGroupInfo>();

        public ProcessingManager(IJobDirector jobDirector, Func<PerseusProject> currentProject)
        {
            this.jobDirector = jobDirector;
            this.currentProject = currentProject;
            jobDirector.QueuedJobsChanged += (s, e) => UpdateGroups();
            jobDirector.ProgressChanged += (s, e) => UpdateGroup(jobDirector.CurrentJob, jobDirector.Progress, jobDirector.CurrentActivityDescription);
            jobDirector.JobCompleted += (s, e) => UpdateGroup(e.Job, 1, null);
            jobDirector.Error += (s, e) => UpdateGroups();
        }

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

        public event EventHandler<BaseTypes.EventArgs<ITaskGroupInfo>> TaskGroupAdded;

        public event EventHandler<BaseTypes.EventArgs<ITaskGroupInfo>> TaskGroupRemoved;

        public event EventHandler<BaseTypes.EventArgs<ITaskInfo>> TaskProcessingChanged;

        public bool UseProcessingService => true;

        public bool IsAvailable => true;

        public IEnumerable<ITaskGroupInfo> TaskGroups
        {
            get
            {
                lock (groups)
                {
                    return groups.Values.ToList();
                }
            }
        }

        public int TaskCount => TaskGroups.Count();

        public int AlreadyProcessedTaskCount => TaskGroups.Count(group => group.Progress >= 1);

        private void UpdateGroups()
        {
            IList<IJob> jobs = jobDirector.QueuedJobs;
            var added = new List<ITaskGroupInfo>();
            var removed = new List<ITaskGroupInfo>();
            lock (groups)
            {
                foreach (IJob job in groups.Keys.Except(jobs).ToList())
                {
                    removed.Add(groups[job]);
                    groups.Remove(job);
                }
                foreach (IJob job in jobs.Except(groups.Keys).ToList())
                {
                    PerseusProject project = currentProject();
                    string layerName = (job as JobBase)?.Layers.OfType<ILayer>().FirstOrDefault()?.DisplayName ?? job.DisplayName;
                    groups[job] = new ProcessingTaskGroupInfo(project?.Guid ?? Guid.Empty, project?.DisplayName, layerName, job.DisplayName, job.Guid.ToString());
                    added.Add(groups[job]);
                }
            }
            removed.ForEach(group => TaskGroupRemoved?.Invoke(this, new BaseTypes.EventArgs<ITaskGroupInfo>(group)));
            added.ForEach(group => TaskGroupAdded?.Invoke(this, new BaseTypes.EventArgs<ITaskGroupInfo>(group)));
            foreach (IJob job in jobs.Where(job => job.JobState == JobState.Failed))
            {
                UpdateGroup(job, 1, job.ErrorMessage);
            }
        }

        private void UpdateGroup(IJob job, double progress, string activity)
        {
            ProcessingTaskGroupInfo group;
            lock (groups)
            {
                if (job == null || !groups.TryGetValue(job, out group))
                {
                    return;
                }
            }
            group.Progress = progress;
            group.CurrentActivityDescription = activity;
            group.HasFailedTasks = job.JobState == JobState.Failed;
            TaskProcessingChanged?.Invoke(this, new BaseTypes.EventArgs<ITaskInfo>(null));
        }
    }
}

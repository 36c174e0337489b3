// Stand-in for the application core's register of background tasks: a layer's background tasks are the jobs of the
// processing job director that work on it, each followed as a JobTask while it is in the queue.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class JobTaskServiceHandler : IJobTaskServiceHandler
    {
        private readonly IJobDirector jobDirector;
        private readonly Dictionary<IJob, JobTask> tasks = new Dictionary<IJob, JobTask>();

        public JobTaskServiceHandler(IJobDirector jobDirector)
        {
            this.jobDirector = jobDirector;
            jobDirector.QueuedJobsChanged += (s, e) => UpdateTasks();
            jobDirector.ProgressChanged += (s, e) => Report();
        }

        public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

        public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;

        public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer)
        {
            lock (tasks)
            {
                return tasks.Values.Where(task => layer != null && task.Job.UsesLayer(layer.Guid)).ToList<IJobTask>();
            }
        }

        private void UpdateTasks()
        {
            IList<IJob> jobs = jobDirector.QueuedJobs;
            bool changed;
            lock (tasks)
            {
                List<IJob> removed = tasks.Keys.Except(jobs).ToList();
                List<IJob> added = jobs.Except(tasks.Keys).ToList();
                foreach (IJob job in removed)
                {
                    tasks[job].Detach();
                    tasks.Remove(job);
                }
                foreach (IJob job in added)
                {
                    var task = new JobTask(job);
                    task.StateChanged += Task_StateChanged;
                    tasks[job] = task;
                }
                changed = removed.Count + added.Count > 0;
            }
            if (changed)
            {
                JobTaskCollectionChanged?.Invoke(this, new JobTasksChangedEventArgs(Guid.Empty));
            }
        }

        private void Report()
        {
            JobTask task;
            lock (tasks)
            {
                IJob job = jobDirector.CurrentJob;
                if (job == null || !tasks.TryGetValue(job, out task))
                {
                    return;
                }
            }
            task.Report(jobDirector.Progress, jobDirector.CurrentActivityDescription, jobDirector.TimeRemaining);
        }

        /// <summary>Tells each layer of the job whether any of its tasks is running now.</summary>
        private void Task_StateChanged(object sender, EventArgs e)
        {
            IJob job = ((JobTask)sender).Job;
            foreach (ILayer layer in (job as JobBase)?.Layers.OfType<ILayer>() ?? Enumerable.Empty<ILayer>())
            {
                bool running;
                lock (tasks)
                {
                    running = tasks.Values.Any(task => task.Job.UsesLayer(layer.Guid) && task.State == JobState.Running);
                }
                JobTaskStateChanged?.Invoke(this, new JobTasksStateChangedEventArgs(layer.Guid, running));
            }
        }
    }
}

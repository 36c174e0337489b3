using System;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.UI.ViewModels.JobControlViewModels;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    public class JobQueueTests
    {
        [Fact]
        public void AcquisitionTabFollowsTheDirectorThroughBringToFrontAndDequeue()
        {
            var director = new AcquisitionJobDirector();
            var tab = new JobQueueTabViewModel(Core.Application, director);
            var first = new DeepFocusJob(null) { IsScheduled = false };
            var second = new DeepFocusJob(null) { IsScheduled = false };
            director.QueueJob(first);
            director.QueueJob(second);

            tab.JobsQueued[1].BringToFrontCommand.Execute(null);
            Assert.Equal(new IJob[] { second, first }, tab.JobsQueued.Select(vm => vm.QueuedJob));

            tab.SelectedQueueItem = tab.JobsQueued[0];
            Assert.False(tab.BringForwardEnabled);
            Assert.True(tab.SendBackEnabled);

            tab.JobsQueued[0].DequeueCommand.Execute(null);
            Assert.Equal(new IJob[] { first }, tab.JobsQueued.Select(vm => vm.QueuedJob));
        }

        [Fact]
        public void ProcessingJobStartedFromItsTabRunsToCompletedAsItsLayersTaskAndIsNoted()
        {
            var processing = Core.Application.ProcessingJobDirector;
            var tab = new JobQueueTabViewModel(Core.Application, processing);
            var layer = new LayerGroup(Guid.NewGuid());
            var tasks = new JobTasksViewModel(layer);
            var job = new FinishingJob(layer);
            processing.QueueJob(job);
            var group = MapsServices.GetService<IProcessingManagerService>() is Rendario.Applications.Perseus.Plugin.Services.ProcessingManager manager
                ? manager.TaskGroups.Single(g => g.GroupTag == job.Guid.ToString()) : null;

            tab.StartCommand.Execute(null);
            SpinWait.SpinUntil(() => job.JobState == JobState.Completed && processing.State == JobState.Idle && tasks.TasksCompleted, TimeSpan.FromSeconds(10));

            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(1, tasks.JobTaskViewModels.Single().Progress);
            Assert.Equal(1, group.Progress);
            Assert.Contains(MapsServices.GetService<INotificationsService>().Entries, e => e.Message == job.DisplayName + " completed");
        }

        [Fact]
        public void JobStatusShowsAFailedJobsErrorFirst()
        {
            var director = new AcquisitionJobDirector();
            var status = new JobControlStatusViewModel(director, new ProcessingJobDirector());
            director.QueueJob(new FailingJob());
            director.Start();
            SpinWait.SpinUntil(() => status.MostImportantStatus?.Message != null, TimeSpan.FromSeconds(10));

            Assert.Equal("Out of tiles", status.MostImportantStatus.Message);
        }

        private class FinishingJob : JobBase
        {
            public FinishingJob(object layer)
                : base("Finishing", layer)
            {
            }

            public override void Run(JobContext context)
            {
            }
        }

        private class FailingJob : JobBase
        {
            public FailingJob()
                : base("Failing")
            {
            }

            public override void Run(JobContext context)
            {
                throw new InvalidOperationException("Out of tiles");
            }
        }

        [Fact]
        public void CompletedJobsLeaveTheTabsScheduledCount()
        {
            var director = new AcquisitionJobDirector();
            var tab = new JobQueueTabViewModel(Core.Application, director);
            director.QueueJob(new FinishingJob(null));
            director.QueueJob(new FinishingJob(null));
            Assert.Equal(2, tab.JobCount);

            tab.StartCommand.Execute(null);
            SpinWait.SpinUntil(() => director.QueuedJobs.All(job => job.JobState == JobState.Completed) && director.State == JobState.Idle, TimeSpan.FromSeconds(10));

            Assert.Equal(0, tab.JobCount);
        }
    }
}

/*
 * Checks the job queue tab, the job status view and a processing run against job directors. Two
 * small JobBase subclasses serve as jobs: FinishingJob, whose Run does nothing, and FailingJob,
 * whose Run throws. UiThread stands in for the program's UI thread. A background thread runs
 * queued actions one at a time, and the dispatcher service is registered from that thread, so a
 * test can check which thread a callback ran on. Tests that start a director poll with SpinWait
 * for up to ten seconds and then assert.
 */
using System;
using System.Collections.Concurrent;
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
            // A new director, not the application's, so its queue holds only the two jobs queued
            // here.
            var director = new AcquisitionJobDirector();
            var tab = new JobQueueTabViewModel(Core.Application, director);
            var first = new DeepFocusJob(null) { IsScheduled = false };
            var second = new DeepFocusJob(null) { IsScheduled = false };
            director.QueueJob(first);
            director.QueueJob(second);

            // Bringing the second row to the front reorders the director's queue, and the tab's
            // rows follow it to second, first.
            tab.JobsQueued[1].BringToFrontCommand.Execute(null);
            Assert.Equal(new IJob[] { second, first }, tab.JobsQueued.Select(vm => vm.QueuedJob));

            tab.SelectedQueueItem = tab.JobsQueued[0];
            // With the front row selected, bring forward is disabled because nothing is ahead of
            // it, and send back is enabled because one job is behind it.
            Assert.False(tab.BringForwardEnabled);
            Assert.True(tab.SendBackEnabled);

            // Dequeuing from the row removes that job, and the tab drops its row, leaving only
            // first.
            tab.JobsQueued[0].DequeueCommand.Execute(null);
            Assert.Equal(new IJob[] { first }, tab.JobsQueued.Select(vm => vm.QueuedJob));
        }

        [Fact]
        public void ProcessingJobStartedFromItsTabRunsToCompletedAsItsLayersTaskAndIsNotedOnTheUiThread()
        {
            // This test uses the application's shared processing director, unlike the other tests,
            // which make their own directors.
            var processing = Core.Application.ProcessingJobDirector;
            // The UI thread is created first, so the notifications view model is made with the UI
            // thread's dispatcher service already registered. Disposal runs in reverse order: the
            // notifications view model first, then UiThread restores the earlier dispatcher
            // service.
            using (var ui = new UiThread())
            using (var notifications = new NotificationsTabViewModel(MapsServices.GetService<INotificationsService>()))
            {
                var tab = new JobQueueTabViewModel(Core.Application, processing);
                var layer = new LayerGroup(Guid.NewGuid());
                var tasks = new JobTasksViewModel(layer);
                var job = new FinishingJob(layer);
                processing.QueueJob(job);
                // If the processing manager service is not of the ProcessingManager class, group
                // is null and the Progress assertion below throws. Single requires exactly one
                // task group tagged with the job's Guid as a string.
                var group = MapsServices.GetService<IProcessingManagerService>() is Rendario.Applications.Perseus.Plugin.Services.ProcessingManager manager
                    ? manager.TaskGroups.Single(g => g.GroupTag == job.Guid.ToString()) : null;
                // Cleared, the list opens the processing pipeline again with the job's note.
                notifications.ClearAllCommand.Execute(null);
                // Records the managed thread id of the latest CanExecuteChanged raise. It stays
                // null if the event is never raised, which fails the thread assertion.
                int? refreshedOn = null;
                notifications.ClearAllCommand.CanExecuteChanged += (s, e) => refreshedOn = Thread.CurrentThread.ManagedThreadId;

                tab.StartCommand.Execute(null);
                // Waits for three things together: the job completed, the director back to Idle,
                // and the layer's task view reporting done.
                SpinWait.SpinUntil(() => job.JobState == JobState.Completed && processing.State == JobState.Idle && tasks.TasksCompleted, TimeSpan.FromSeconds(10));

                Assert.Equal(JobState.Completed, job.JobState);
                Assert.Equal(1, tasks.JobTaskViewModels.Single().Progress);
                Assert.Equal(1, group.Progress);
                Assert.Contains(MapsServices.GetService<INotificationsService>().Entries, e => e.Message == job.DisplayName + " completed");
                // The CanExecuteChanged raise must have happened on the UiThread's own thread, not
                // on the job's thread.
                Assert.Equal(ui.ThreadId, refreshedOn);
                // After the list was cleared, the job's completion note gives it an entry again,
                // so Clear All is enabled.
                Assert.True(notifications.ClearAllCommand.CanExecute(null));
            }
        }

        [Fact]
        public void JobStatusShowsAFailedJobsErrorFirst()
        {
            var director = new AcquisitionJobDirector();
            // A separate new processing director is passed, so any status can only come from the
            // acquisition director's failing job.
            var status = new JobControlStatusViewModel(director, new ProcessingJobDirector());
            director.QueueJob(new FailingJob());
            director.Start();
            // MostImportantStatus may still be null at first. The null-conditional operator keeps
            // the poll from throwing until a status with a message appears.
            SpinWait.SpinUntil(() => status.MostImportantStatus?.Message != null, TimeSpan.FromSeconds(10));

            // The expected text is the exception message thrown by FailingJob.Run.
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

        /// <summary>
        /// The program's UI thread: the core's dispatcher service is made on it, as the program makes it, and runs
        /// there what is sent to it; the previous one is back when disposed.
        /// </summary>
        private sealed class UiThread : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Post and Send add actions here, and the thread's loop runs them one at a time in the
            /// order they were added. GetConsumingEnumerable blocks while the collection is empty,
            /// and adding is never completed in this class, so the loop keeps waiting. IsBackground
            /// lets the process exit anyway.
            /// </summary>
            private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
            /// <summary>
            /// Captured by a field initialiser, before the constructor starts the thread that
            /// registers its own dispatcher service.
            /// </summary>
            private readonly IDispatcherService previous = MapsServices.GetService<IDispatcherService>();
            private readonly Thread thread;

            public UiThread()
            {
                thread = new Thread(() =>
                {
                    // Code running on this thread that posts to SynchronizationContext.Current
                    // ends up back in this queue.
                    SetSynchronizationContext(this);
                    // Registered for the whole process, replacing the earlier dispatcher service
                    // until Dispose restores it.
                    MapsServices.Current.RegisterService<IDispatcherService>(new DispatcherService());
                    foreach (Action action in work.GetConsumingEnumerable())
                    {
                        action();
                    }
                }) { IsBackground = true };
                thread.Start();
                // Send blocks until the thread has run this no-op, which it does only after the
                // registration above. So the constructor returns with the dispatcher service
                // already in place.
                Send(_ => { }, null);
            }

            public int ThreadId => thread.ManagedThreadId;

            public override void Post(SendOrPostCallback d, object state) => work.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                // Send blocks the caller until the thread has run the action and set the event.
                // Post, by contrast, returns at once.
                var done = new ManualResetEventSlim();
                work.Add(() => { d(state); done.Set(); });
                done.Wait();
            }

            /// <summary>
            /// Only the service is restored. The thread stays alive, waiting on an empty queue.
            /// </summary>
            public void Dispose() => MapsServices.Current.RegisterService(previous);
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
            // QueuedJobs is polled for every job completed. All is also true for an empty list, so
            // the poll ends whether or not finished jobs stay listed.
            SpinWait.SpinUntil(() => director.QueuedJobs.All(job => job.JobState == JobState.Completed) && director.State == JobState.Idle, TimeSpan.FromSeconds(10));

            // Completed jobs no longer count: JobCount goes from 2 to 0.
            Assert.Equal(0, tab.JobCount);
        }
    }
}

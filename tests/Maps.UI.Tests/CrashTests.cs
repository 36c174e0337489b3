using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.JobControlViewModels;
using Maps.UI.Workflows.Workflows;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    /// <summary>Ordinary choices that must not end the program or stop a job.</summary>
    public class CrashTests
    {
        [Fact]
        public void AFinishedJobIsNotedAndClearAllIsRefreshedOnTheUiThread()
        {
            var processing = Core.Application.ProcessingJobDirector;
            using (var ui = new UiThread())
            using (var notifications = new NotificationsTabViewModel(MapsServices.GetService<INotificationsService>()))
            {
                // Cleared, the list opens the processing pipeline again with the next job.
                notifications.ClearAllCommand.Execute(null);
                int? refreshedOn = null;
                notifications.ClearAllCommand.CanExecuteChanged += (s, e) => refreshedOn = Thread.CurrentThread.ManagedThreadId;
                var job = new FinishingJob();
                processing.QueueJob(job);
                processing.Start();
                SpinWait.SpinUntil(() => processing.State == JobState.Idle, TimeSpan.FromSeconds(10));

                Assert.Equal(JobState.Completed, job.JobState);
                Assert.Equal(ui.ThreadId, refreshedOn);
                Assert.True(notifications.ClearAllCommand.CanExecute(null));
            }
        }

        [Fact]
        public void AHolderInitialisationWithoutAHolderIsRefusedWithItsReason()
        {
            Core.Projects.NewProject("No holder " + Guid.NewGuid().ToString("N"), null, Path.Combine(Core.DataFolder, "Projects"), Guid.Empty, true, true);
            var initialization = new HolderInitializationWorkflow(new HolderInitializationViewModel(Core.Application, null), null);
            var workflows = MapsServices.GetService<IWorkflowService>();
            using (var answers = new Answers())
            {
                workflows.StartWorkflow(initialization);

                Assert.Equal(new[] { "No holder with fiducials available" }, answers.Messages);
                Assert.Null(workflows.CurrentWorkflow);
            }
        }

        private class FinishingJob : JobBase
        {
            public FinishingJob()
                : base("Finishing")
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
            private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
            private readonly IDispatcherService previous = MapsServices.GetService<IDispatcherService>();
            private readonly Thread thread;

            public UiThread()
            {
                thread = new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    MapsServices.Current.RegisterService<IDispatcherService>(new DispatcherService());
                    foreach (Action action in work.GetConsumingEnumerable())
                    {
                        action();
                    }
                }) { IsBackground = true };
                thread.Start();
                Send(_ => { }, null);
            }

            public int ThreadId => thread.ManagedThreadId;

            public override void Post(SendOrPostCallback d, object state) => work.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                var done = new ManualResetEventSlim();
                work.Add(() => { d(state); done.Set(); });
                done.Wait();
            }

            public void Dispose() => MapsServices.Current.RegisterService(previous);
        }

        /// <summary>The user, answering Yes to each message, which it keeps.</summary>
        private sealed class Answers : DialogService, IDialogService, IDisposable
        {
            private readonly IDialogService previous = MapsServices.GetService<IDialogService>();

            public Answers() => MapsServices.Current.RegisterService<IDialogService>(this);

            public List<string> Messages { get; } = new List<string>();

            public new Result ShowMessage(string caption, string message, ButtonPreset buttons, DialogIcon icon)
            {
                Messages.Add(message);
                return Result.Yes;
            }

            public void Dispose() => MapsServices.Current.RegisterService(previous);
        }
    }
}

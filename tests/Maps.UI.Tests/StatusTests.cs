using System;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.JobControlViewModels;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    public class StatusTests
    {
        [Fact]
        public void AProcessingJobOnALayerIsOneOfItsBackgroundTasksTillItCompletes()
        {
            var layer = new LayerGroup(Guid.NewGuid());
            var tasks = new JobTasksViewModel(layer);
            var job = new LayerJob(layer);
            Core.Application.ProcessingJobDirector.QueueJob(job);
            SpinWait.SpinUntil(() => tasks.JobTaskViewModels.Count == 1, TimeSpan.FromSeconds(5));
            Assert.Equal("Layer job", tasks.JobTaskViewModels.Single().DisplayName);
            Assert.False(tasks.TasksCompleted);

            Core.Application.ProcessingJobDirector.Start();
            SpinWait.SpinUntil(() => tasks.TasksCompleted, TimeSpan.FromSeconds(10));

            Assert.True(tasks.JobTaskViewModels.Single().Completed);
            Assert.Equal(1, tasks.JobTaskViewModels.Single().Progress);
        }

        [Fact]
        public void AboutListsTheApplicationPluginAndMicroscopeVersions()
        {
            var about = new AboutViewModel(Core.Application);

            Assert.Equal(new[] { "Application", "Imaging" }, about.Versions.Take(2).Select(v => v.Item1));
            Assert.Contains(about.Versions, v => v.Item1 == "Simulated microscope Plugin");
            Assert.Contains(about.Versions, v => v.Item1 == "Microscope Model" && v.Item2 == "Simulated microscope");
        }

        private class LayerJob : JobBase
        {
            public LayerJob(object layer)
                : base("Layer job", layer)
            {
            }

            public override void Run(JobContext context)
            {
                context.Report(0.5, "Halfway");
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    public class HolderTests
    {
        private static PerseusProject NewHolderProject(string name, bool makeCurrent)
        {
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => !h.IsEmpty);
            return Core.Projects.NewProject(name, null, Path.Combine(PerseusApplication.DataFolder, "Projects"), definition.Guid, makeCurrent, true);
        }

        [Fact]
        public void AHolderChosenForANewProjectIsPlacedWithItsFiducialsAndReopensWithThem()
        {
            PerseusProject project = NewHolderProject("Holder placed", false);
            HolderDefinition definition = project.HolderDefinition;
            Assert.Equal(definition.FiducialDefinitions.Select(f => f.Name), project.Holder.Fiducials.Select(f => f.Name));
            Assert.All(project.Holder.Fiducials, f => Assert.NotNull(f.GetReferenceImage()));

            HolderLayer reopened = Core.Projects.ReadProject(project.FileSystemLocation).Holder;
            bool told = false;
            reopened.FiducialChanged += (s, e) => told = true;
            reopened.Fiducials[0].SetTargetLocationOffset(new System.Windows.Point(0.5, 0.5));

            Assert.Same(definition, reopened.HolderDefinition);
            Assert.Equal(project.Holder.Fiducials.Select(f => f.FiducialGuid), reopened.Fiducials.Select(f => f.FiducialGuid));
            Assert.True(told);
        }

        [Fact]
        public void EveryFiducialRequestedByTheHolderAlignmentIsAcquiredAndLocated()
        {
            HolderLayer holder = NewHolderProject("Holder fiducials", true).Holder;
            Assert.Same(holder, MapsServices.GetService<IHolderServiceInternal>().CurrentHolderLayer);
            var job = new HolderFiducialAcquireJob(holder, holder.Fiducials.Select(f => new FiducialRequest(f, null)).ToList(), false, false, null);

            new AcquisitionJobDirector().PreemptJob(job);
            SpinWait.SpinUntil(() => job.JobState == JobState.Completed || job.JobState == JobState.Failed, TimeSpan.FromSeconds(10));

            Assert.Null(job.ErrorMessage);
            Assert.True(holder.AllFiducialsLocated);
            Assert.All(holder.Fiducials, f => Assert.True(File.Exists(f.TargetImage.GetFullImagePath(Core.Projects.CurrentProject.FileSystemLocation))));
        }

        [Fact]
        public void DriveStageToMovesTheStageToTheSampleAreasCentre()
        {
            HolderLayer holder = NewHolderProject("Holder sample areas", false).Holder;
            var area = new SampleAreaViewModel(Core.Application, null, holder, holder.HolderDefinition.SampleAreaDefinitons[1], 2, null);

            area.DriveStageToCommand.Execute(null);
            SpinWait.SpinUntil(() => Math.Abs(Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters - 0.045) < 1e-9, TimeSpan.FromSeconds(10));

            Assert.Equal(0.045, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters, 6);
            Assert.Equal(-0.04, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.Y.Value.Meters, 6);
        }
    }
}

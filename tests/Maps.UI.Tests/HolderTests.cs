using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    public class HolderTests
    {
        private static PerseusProject NewHolderProject(string name)
        {
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => !h.IsEmpty);
            return Core.Projects.NewProject(name, null, Path.Combine(Core.DataFolder, "Projects"), definition.Guid, false, true);
        }

        [Fact]
        public void DriveStageToMovesTheStageToTheSampleAreasCentre()
        {
            HolderLayer holder = NewHolderProject("Holder sample areas").Holder;
            var area = new SampleAreaViewModel(Core.Application, null, holder, holder.HolderDefinition.SampleAreaDefinitons[1], 2, null);

            area.DriveStageToCommand.Execute(null);
            SpinWait.SpinUntil(() => Math.Abs(Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters - 0.045) < 1e-9, TimeSpan.FromSeconds(10));

            Assert.Equal(0.045, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters, 6);
            Assert.Equal(-0.04, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.Y.Value.Meters, 6);
        }
    }
}

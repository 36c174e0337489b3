using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Xunit;

namespace Maps.UI.Tests
{
    public class LayerPanelTests
    {
        private static PerseusProject OpenProject(string name)
        {
            return Core.Projects.NewProject(name + " " + Guid.NewGuid().ToString("N"), null,
                Path.Combine(PerseusApplication.DataFolder, "Projects"), Guid.Empty, true, true);
        }

        [Fact]
        public void ChooseGroupListsTheOpenProjectsGroupsAndAcceptCloses()
        {
            PerseusProject project = OpenProject("Groups");
            project.LayerGroups.Add(new LayerGroup { DisplayName = "First" });
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Second" });
            var groups = new LayerGroupsViewModel();
            bool closed = false;
            groups.Closing += (s, e) => closed = true;

            groups.SelectedItem = groups.LayerGroups[0];
            groups.AcceptCommand.Execute(null);

            Assert.Equal(project.LayerGroups.Reverse(), groups.LayerGroups.Select(item => item.LayerGroup));
            Assert.True(groups.Accepted);
            Assert.True(closed);
        }

        [Fact]
        public void NewTileSetIsAcquiredRegisteredAndReadyForStitching()
        {
            PerseusProject project = OpenProject("Acquire");
            var parameters = new TileLayerCreationParameters(new Rendario.Applications.Perseus.Base.Types.Position(0.001, 0.002), true);
            TileLayer tileLayer = MapsServices.GetService<ICoreLayersManagerService>().CreateNewTileLayer(parameters);
            var done = new ManualResetEventSlim();
            Core.Application.AcquisitionJobDirector.JobCompleted += (s, e) => done.Set();

            foreach (IJob job in Core.Application.AcquisitionJobDirector.QueuedJobs)
            {
                job.IsScheduled = true;
            }
            Core.Application.AcquisitionJobDirector.Start();

            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            Assert.Contains(tileLayer, project.AllLayers<TileLayer>());
            Assert.True(tileLayer.AllTilesAreAcquired);
            Assert.Equal(1, tileLayer.RegistrationProgress);
            Assert.True(MapsServices.GetService<IStitchingService>().IsReadyForStitching(Maps.Plugins.Data.Adapters.CreateAdapter(tileLayer)));
        }

        [Fact]
        public void TileSetExportedImportedAndCopiedKeepsTilesPositionAndChannels()
        {
            PerseusProject project = OpenProject("Grid");
            var tileLayer = new TileLayer(3, 2) { DisplayName = "Grid", Origin = new Rendario.Applications.SAL.Position(new Length(0.004), new Length(0.005), null, null, null) };
            tileLayer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "BSE" });
            var service = MapsServices.GetService<ITileLayerService>();
            string file = Path.Combine(project.FileSystemLocation, "grid.gridx");

            service.ExportGrid(tileLayer, file);
            TileLayer imported = service.ImportGrid(null, file);
            TileLayer copied = service.CopyGrid(imported, project.GetCurrentLayerGroup(), "Copy");

            foreach (TileLayer layer in new[] { imported, copied })
            {
                Assert.Equal(new uint[] { 3, 2 }, new[] { layer.Columns, layer.Rows });
                Assert.Equal(0.004, layer.Origin.X.Value, 9);
                Assert.Equal(0.005, layer.Origin.Y.Value, 9);
                Assert.Equal("BSE", layer.ChannelDefinitions.Single().DisplayName);
                Assert.Contains(layer, project.AllLayers<TileLayer>());
            }
        }
    }
}

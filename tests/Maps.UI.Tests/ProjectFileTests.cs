using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Data.Projects.Adapters;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;
using Position = Rendario.Applications.SAL.Position;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using QuantityLength = Rendario.Common.Quantities.Length;

namespace Maps.UI.Tests
{
    public class ProjectFileTests
    {
        [Fact]
        public void ASavedProjectReopensWithItsLayersAndWhatTheyHold()
        {
            var project = Core.NewProject("Layers " + Guid.NewGuid().ToString("N"));
            var holder = new HolderLayer { DisplayName = "Holder" };
            holder.HolderOutline.StagePosition = new Position(new QuantityLength(0.001), new QuantityLength(0.002), null, null, null);
            var tiles = new TileLayer(3, 2) { DisplayName = "Tiles", PluginGuid = Guid.NewGuid(), HiddenInTreeview = true };
            tiles.Tiles[2, 1].SetImageFilename(0, 0, 0, "tile.tif");
            tiles.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "DAPI", Gamma = 0.7, UserMaxPixelIntensity = 900 });
            tiles.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 5, 6), "shift"));
            var points = new[] { new PointLength(0, 0, LinearUnit.Meters), new PointLength(3, 4, LinearUnit.Meters) };
            project.LayerGroups[0].Layers.Add(tiles);
            project.LayerGroups[0].Layers.Add(new ImageLayer(project.FileSystemLocation, "image.png"));
            project.LayerGroups[0].Layers.Add(new MeasurementLayer(MeasurementType.Line, points) { Notes = "note" });
            project.LayerGroups.Add(holder);
            project.LastFovRectangle = new FovRectangle(Length.FromMeters(1), Length.FromMeters(2), Length.FromMeters(3), Length.FromMeters(4));
            Core.Projects.SaveProject(project, true);

            var reopened = Core.Projects.ReadProject(project.FileSystemLocation);

            var layers = reopened.LayerGroups[0].Layers;
            var reopenedTiles = layers.OfType<TileLayer>().Single();
            Assert.Equal(new[] { 3u, 2u }, new[] { reopenedTiles.Columns, reopenedTiles.Rows });
            Assert.Equal("tile.tif", reopenedTiles.Tiles[2, 1].GetImageFilename(0, 0, 0));
            Assert.Same(reopenedTiles, reopenedTiles.Tiles[2, 1].TileLayer);
            Assert.Equal(tiles.PluginGuid, reopenedTiles.PluginGuid);
            Assert.True(reopenedTiles.HiddenInTreeview);
            Assert.Equal(0.7, reopenedTiles.ChannelDefinitions.Single().Gamma);
            Assert.Equal(900, reopenedTiles.ChannelDefinitions.Single().UserMaxPixelIntensity);
            Assert.Equal(6, reopenedTiles.TransformHistory.Single().Transform.OffsetY);
            Assert.Equal(Path.Combine(project.FileSystemLocation, "image.png"), layers.OfType<ImageLayer>().Single().GetFullImagePath(project.FileSystemLocation));
            Assert.Equal(4, layers.OfType<MeasurementLayer>().Single().MeasurementPoints[1].Y.Meters);
            Assert.Equal("note", layers.OfType<MeasurementLayer>().Single().Notes);
            var reopenedHolder = reopened.Holder;
            Assert.Same(reopenedHolder.HolderOutline, reopenedHolder.Layers.OfType<HolderOutlineLayer>().Single());
            Assert.Same(reopenedHolder, reopenedHolder.HolderOutline.Holder);
            Assert.Equal(0.002, reopenedHolder.HolderOutline.StagePosition.Y.Value);
            Assert.Equal(4, reopened.LastFovRectangle.Height.Meters);
        }

        [Fact]
        public void LayersExportedToAnotherProjectAreInItWithTheirFilesWhenItIsReadBack()
        {
            var source = Core.NewProject("Source " + Guid.NewGuid().ToString("N"));
            var tiles = new TileLayer(2, 3) { DisplayName = "Tiles" };
            source.LayerGroups[0].Layers.Add(tiles);
            Directory.CreateDirectory(Path.Combine(source.FileSystemLocation, tiles.ProjectFileSystemPath));
            File.WriteAllText(Path.Combine(source.FileSystemLocation, tiles.ProjectFileSystemPath, "tile.tif"), "tile");
            Core.Projects.SaveProject(source, true);
            var loaded = new ManualResetEventSlim();
            Core.Projects.ProjectLoadInBackgroundFinished += (s, e) => loaded.Set();
            Core.Projects.LoadProjectInBackground(source.FileSystemLocation);
            Assert.True(loaded.Wait(10000));
            var target = Core.NewProject("Target " + Guid.NewGuid().ToString("N"));

            var layer = Core.Projects.CurrentProject.FindLayer(tiles.Guid);
            var result = MapsServices.GetService<ILayerExportService>().ExportLayersToProject(new ProjectAdapter(target), new[] { layer.CreateAdapter() }, null, null, CancellationToken.None);

            var exported = Core.Projects.ReadProject(target.FileSystemLocation).AllLayers<TileLayer>().Single();
            Assert.Equal(ExportLayersResult.ExportState.ExportSuccessful, result.Result);
            Assert.Equal(new[] { 2u, 3u }, new[] { exported.Columns, exported.Rows });
            Assert.NotEqual(tiles.Guid, exported.Guid);
            Assert.True(File.Exists(Path.Combine(target.FileSystemLocation, exported.ProjectFileSystemPath, "tile.tif")));
        }
    }
}
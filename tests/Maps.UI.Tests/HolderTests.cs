/*
 * Tests holder features through the view models, running against Core.Application: driving the
 * stage to a sample area, queuing the tile set of an ellipse-shaped area, and drawing a holder's
 * outline. Projects are created on the first holder definition that the active microscope's plugin
 * offers and that meets a condition. NoWindows takes the place of the dialog service only around
 * the command that would open a waiting window. The earlier service is put back in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UI.ViewModels;
using Maps.UI.Views.ViewerControlComponents;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Xunit;

namespace Maps.UI.Tests
{
    public class HolderTests
    {
        private static PerseusProject NewHolderProject(string name)
        {
            // First throws if no holder available to the plugin is non-empty, so the test fails at
            // this point instead of later.
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => !h.IsEmpty);
            return Core.Projects.NewProject(name, null, Path.Combine(Core.DataFolder, "Projects"), definition.Guid, false, true);
        }

        [Fact]
        public void DriveStageToMovesTheStageToTheSampleAreasCentre()
        {
            HolderLayer holder = NewHolderProject("Holder sample areas").Holder;
            // Uses the second sample area definition, at index 1, of the chosen holder.
            var area = new SampleAreaViewModel(Core.Application, null, holder, holder.HolderDefinition.SampleAreaDefinitons[1], 2, null);

            area.DriveStageToCommand.Execute(null);
            // SpinUntil waits up to ten seconds for X to come within 1e-9 m of 0.045. On a timeout
            // it returns false instead of throwing, so the assertions below are what fail. Y is
            // not polled, so it is assumed to have arrived once X has.
            SpinWait.SpinUntil(() => Math.Abs(Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters - 0.045) < 1e-9, TimeSpan.FromSeconds(10));

            // With a precision of 6, both values are rounded to six decimal places, so 0.045 m
            // must match to the micrometre.
            Assert.Equal(0.045, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters, 6);
            Assert.Equal(-0.04, Core.Application.ActiveMicroscopeManager.CurrentStagePosition.Y.Value.Meters, 6);
        }

        /// <summary>Shows no window (the waiting dialog needs WPF).</summary>
        private class NoWindows : DialogService, IDialogService
        {
            /// <summary>
            /// The empty body makes a custom dialog shown through IDialogService do nothing and
            /// return at once.
            /// </summary>
            public new void ShowCustomDialog(object viewModel)
            {
            }
        }

        [Fact]
        public void AHoldersSampleAreasAreDrawnAndAnEllipseAreasTileSetQueuesOnlyTheTilesItCovers()
        {
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => h.SampleAreaDefinitons.Any(a => a.ShapeType == ShapeTypeEnum.Ellipse));
            PerseusProject project = Core.Projects.NewProject("Holder ellipse", null, Path.Combine(Core.DataFolder, "Projects"), definition.Guid, true, true);
            // The holder tab only listens to the main window's view model, which can't be made without WPF.
            var tab = new HolderLayerViewModel(Core.Application, (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel)));
            tab.SetHolder(project.Holder);
            Assert.True(tab.AreaAvailable);

            IDialogService dialogs = MapsServices.GetService<IDialogService>();
            // The swap comes right before the command and is undone in finally, so a command that
            // throws still puts the earlier service back.
            MapsServices.Current.RegisterService<IDialogService>(new NoWindows());
            try
            {
                tab.SampleAreas.First(a => a.SampleArea.ShapeType == ShapeTypeEnum.Ellipse).AddTileSetCommand.Execute(null);
            }
            finally
            {
                MapsServices.Current.RegisterService(dialogs);
            }
            // Single requires exactly one tile layer in the current group, the one the command
            // created. Zero layers or several fail the test.
            TileLayer layer = project.GetCurrentLayerGroup().Layers.OfType<TileLayer>().Single();
            // The acquisition job that uses the layer is taken off the queue before the tiles are
            // read. Single fails if no job, or more than one, uses the layer.
            Core.Application.AcquisitionJobDirector.DequeueJob(Core.Application.AcquisitionJobDirector.QueuedJobs.Single(job => job.UsesLayer(layer.Guid)));

            // Corner tiles must be left unqueued, while the centre tile and the middle of the left
            // edge must be queued. Integer division picks these tiles: with 5 columns and 5 rows,
            // the corners are [0,0] and [4,4], the centre is [2,2] and the left-edge middle is
            // [0,2].
            Assert.False(layer.Tiles[0, 0].Queued);
            Assert.False(layer.Tiles[layer.Columns - 1, layer.Rows - 1].Queued);
            Assert.True(layer.Tiles[layer.Columns / 2, layer.Rows / 2].Queued);
            Assert.True(layer.Tiles[0, layer.Rows / 2].Queued);
        }

        [Fact]
        public void AHoldersPictureLabelsAnAreaNamedJustSampleArea()
        {
            // A hand-built definition with one 10 mm square area at (10 mm, 10 mm) named exactly
            // "Sample Area", with its label at the top and an empty vector graphics list.
            var definition = new HolderDefinition { Name = "Plate", VectorGraphicsEnhanced = new List<object>() };
            var size = new Length(10, LinearUnit.Millimeters);
            definition.SampleAreaDefinitons.Add(new SampleAreaDefinition("Sample Area", new PointLength(size, size),
                SampleAreaDefinition.ShapeDefinition.Rectangle(size, size), SampleAreaDefinition.LabelPositioning.Top));

            using (var bitmap = new Bitmap(64, 64))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // There is no assertion: the test passes if drawing the outline and the area's
                // label onto a 64 by 64 bitmap throws nothing.
                DrawingLayer.DrawHolderOutline(graphics, Pens.White, definition);
            }
        }
    }
}

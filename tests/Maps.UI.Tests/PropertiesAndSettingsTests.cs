/*
 * Checks that settings and properties view models write their edits through to the layers,
 * services and configuration they front. OpenProject creates a project with a GUID-suffixed name.
 * The tests put layers into LayerGroups[0], expecting a new project to hold at least one group.
 * Configuration fetches the configuration service from the application's container on every use.
 * Saved values are read back through new objects: a new ConfigurationService on Settings.xml, and
 * a second internal settings view model on the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;
using Maps.UI.Views;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace Maps.UI.Tests
{
    public class PropertiesAndSettingsTests
    {
        private static IConfigurationService Configuration => Core.Application.ServiceContainer.GetService<IConfigurationService>();

        private static PerseusProject OpenProject(string name)
        {
            return Core.Projects.NewProject(name + " " + Guid.NewGuid().ToString("N"), null,
                Path.Combine(Core.DataFolder, "Projects"), Guid.Empty, true, true);
        }

        [Fact]
        public void ClearingTheFocalPlaneClearsItInTheService()
        {
            var service = MapsServices.GetService<IFocalReferencePlaneService>();
            var status = new GlobalFocalReferencePlaneStatusViewModel(service);
            // The first clear gives a known unset start. Setting the plane with three nulls still
            // counts as set, as the next assertion shows.
            status.ClearFocalPlaneCommand.Execute(null);
            service.SetReferencePlane(null, null, null);
            // The status view model picks up the new plane from the service without being told.
            Assert.True(status.IsFocalPlaneSet);

            status.ClearFocalPlaneCommand.Execute(null);

            Assert.False(service.IsReferencePlaneSet);
            Assert.False(status.IsFocalPlaneSet);
        }

        [Fact]
        public void GroupEditsRenameAndOpacityReachTheLayer()
        {
            var group = new LayerGroup { DisplayName = "Group" };
            OpenProject("Group").LayerGroups.Add(group);
            var edit = new GroupEditControlViewModel(Core.Application) { CurrentLayer = group };

            // The trailing space is trimmed before the name reaches the group.
            edit.DisplayName = "Renamed ";
            edit.Opacity = 0.4;

            // Visible is expected to be true once a group is the current layer.
            Assert.True(edit.Visible);
            Assert.Equal("Renamed", group.DisplayName);
            Assert.Equal(0.4, group.Opacity);
        }

        [Fact]
        public void MeasurementNotesOpacityAndColourReachTheLayer()
        {
            // A ruler from (0, 0) to (1, 1) m.
            var layer = new MeasurementLayer(MeasurementType.Ruler, new[] { new PointLength(0, 0, LinearUnit.Meters), new PointLength(1, 1, LinearUnit.Meters) });
            OpenProject("Measurement").LayerGroups[0].Layers.Add(layer);
            var measurement = new MeasurementViewModel { CurrentLayer = layer };

            measurement.DisplayName = "Ruler";
            measurement.Notes = "notes";
            measurement.FillOpacity = 0.3;
            measurement.Color = System.Drawing.Color.Red;

            // FillOpacity lands in layer.Opacity. The two object arrays are compared element by
            // element, covering four properties in one assertion.
            Assert.Equal(new object[] { "Ruler", "notes", 0.3, System.Drawing.Color.Red }, new object[] { layer.DisplayName, layer.Notes, layer.Opacity, layer.Color });
        }

        [Fact]
        public void DeleteChannelIsEnabledForATwoChannelPyramid()
        {
            var layer = new ImagePyramidLayer { DisplayName = "Channels" };
            layer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "Red" });
            layer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "Green" });
            OpenProject("Channels").LayerGroups[0].Layers.Add(layer);
            // The view model is given the second channel and the layer's Guid, and the layer is
            // added to the open project before this point.
            var delete = new DeleteChannelDefinitionViewModel(layer.ChannelDefinitions[1], layer.Guid);

            Assert.True(delete.DeleteChannelCommand.CanExecute(null));
            Assert.True(delete.IsDeleteChannelVisible);
            // Removing the first channel leaves one. The command then refuses to delete that lone
            // channel, picking up the change without being rebuilt.
            layer.ChannelDefinitions.RemoveAt(0);
            Assert.False(delete.DeleteChannelCommand.CanExecute(null));
        }

        [Fact]
        public void OkOnTheSettingsDialogAppliesTheStitchingTabAndClosesAndANewConfigurationReadsItBack()
        {
            var configuration = Configuration;
            var stitching = new StitchingSettingsViewModel();
            var settings = new SettingsViewModel(new List<ISettingsTabControl> { new SettingsTab("SettingsTab.Stitching", stitching) });
            bool closed = false;
            settings.Closing += (s, e) => closed = true;
            // Takes the opposite of the stored value, so OK always changes something, whatever the
            // stored state is.
            bool autoalign = !configuration.GetSettings<IStitchingSettings>().Autoalign;

            stitching.Autoalign = autoalign;
            // Last throws if there are no profiles.
            stitching.CurrentProfile = stitching.StitchingProfiles.Last();
            settings.OkCommand.Execute(null);

            Assert.True(closed);
            // A new service reading the same Settings.xml shows that OK wrote the values to the
            // file, not only to memory.
            var reread = new ConfigurationService(Path.Combine(Core.DataFolder, "Settings.xml"), new Version(1, 0)).GetSettings<IStitchingSettings>();
            Assert.Equal(autoalign, reread.Autoalign);
            Assert.Equal(stitching.CurrentProfile.Name, reread.StitchingPreset.Name);
        }

        [Fact]
        public void InternalOptionsAppliedAreReadBackWhileTheLicenceStaysRefused()
        {
            // A new GUID-named folder keeps each run's internal settings apart.
            var folder = Path.Combine(Core.DataFolder, "Internal" + Guid.NewGuid().ToString("N"));
            var internalSettings = new InternalSettingsViewModel(folder, Configuration);
            internalSettings.ImportSettings();
            // Single throws unless exactly one option has this name.
            internalSettings.Options.Single(o => o.LicenseOptionName == LicenseOptionName.OfflineAnalysis).IsEnabled = true;

            Assert.Equal(ApplySettingsResult.ChangeNeedsRestart, internalSettings.Apply());

            var reread = new InternalSettingsViewModel(folder, Configuration);
            reread.ImportSettings();
            // OfflineAnalysis must be the only option enabled after the read-back.
            Assert.Equal(new[] { LicenseOptionName.OfflineAnalysis }, reread.Options.Where(o => o.IsEnabled).Select(o => o.LicenseOptionName).ToArray());
            Assert.Equal("Viewer", reread.SelectedLicenseType.DisplayName);
            // The license service still reports the option as not activated, even though internal
            // settings now enable it.
            Assert.False(MapsServices.GetService<Maps.Licensing.Interfaces.ILicenseService>().GetLicense(LicenseOptionName.OfflineAnalysis).IsActivated);
        }
    }
}

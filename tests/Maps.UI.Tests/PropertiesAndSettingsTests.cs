using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.UI.ViewModels;
using Maps.UI.Views;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Xunit;

namespace Maps.UI.Tests
{
    public class PropertiesAndSettingsTests
    {
        private static IConfigurationService Configuration => Core.Application.ServiceContainer.GetService<IConfigurationService>();

        [Fact]
        public void OkOnTheSettingsDialogAppliesTheStitchingTabAndClosesAndANewConfigurationReadsItBack()
        {
            var configuration = Configuration;
            var stitching = new StitchingSettingsViewModel();
            var settings = new SettingsViewModel(new List<ISettingsTabControl> { new SettingsTab("SettingsTab.Stitching", stitching) });
            bool closed = false;
            settings.Closing += (s, e) => closed = true;
            bool autoalign = !configuration.GetSettings<IStitchingSettings>().Autoalign;

            stitching.Autoalign = autoalign;
            stitching.CurrentProfile = stitching.StitchingProfiles.Last();
            settings.OkCommand.Execute(null);

            Assert.True(closed);
            var reread = new ConfigurationService(Path.Combine(PerseusApplication.DataFolder, "Settings.xml"), new Version(1, 0)).GetSettings<IStitchingSettings>();
            Assert.Equal(autoalign, reread.Autoalign);
            Assert.Equal(stitching.CurrentProfile.Name, reread.StitchingPreset.Name);
        }

        [Fact]
        public void InternalOptionsAppliedAreReadBackWhileTheLicenceStaysRefused()
        {
            var folder = Path.Combine(PerseusApplication.DataFolder, "Internal" + Guid.NewGuid().ToString("N"));
            var internalSettings = new InternalSettingsViewModel(folder, Configuration);
            internalSettings.ImportSettings();
            internalSettings.Options.Single(o => o.LicenseOptionName == LicenseOptionName.OfflineAnalysis).IsEnabled = true;

            Assert.Equal(ApplySettingsResult.ChangeNeedsRestart, internalSettings.Apply());

            var reread = new InternalSettingsViewModel(folder, Configuration);
            reread.ImportSettings();
            Assert.Equal(new[] { LicenseOptionName.OfflineAnalysis }, reread.Options.Where(o => o.IsEnabled).Select(o => o.LicenseOptionName).ToArray());
            Assert.Equal("Viewer", reread.SelectedLicenseType.DisplayName);
            Assert.False(MapsServices.GetService<Maps.Licensing.Interfaces.ILicenseService>().GetLicense(LicenseOptionName.OfflineAnalysis).IsActivated);
        }
    }
}

/*
 * Checks that accepting the EULA dialog gives a Yes result, marks the current version as
 * confirmed, and shows the same text as the license terms view. The test then deletes the
 * confirmation file that its acceptance produced.
 */
using System.IO;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.Dialogs;
using Xunit;

namespace Maps.UI.Tests
{
    public class EulaTests
    {
        [Fact]
        public void AcceptingTheEulaConfirmsItsTextForTheLicenseTerms()
        {
            // The core holds the settings where the EULA keeps the usage choice.
            var core = Core.Application;
            var eula = new EulaReleaseDialogViewModel();

            eula.AcceptCommand.Execute(null);

            Assert.Equal(Result.Yes, eula.Result);
            Assert.True(EulaViewModelBase.IsCurrentVersionEulaConfirmed());
            Assert.Equal(eula.EulaText, new LicenseTermsViewModel().LicenseTerms);
            // The delete runs only after every assertion passes, so a failing assertion leaves the
            // confirmation file in place.
            File.Delete(EulaViewModelBase.GetConfirmedCurrentVersionEulaFilename());
        }
    }
}

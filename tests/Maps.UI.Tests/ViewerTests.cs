/*
 * Checks three view models against the shared core. The annotation dialog's OK takes the active
 * microscope's focus, the save dialog picks tiled TIFF for large images, and the viewer menu's
 * position parameter parses the same under any culture.
 */
using System.Globalization;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.UI.ViewModels;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace Maps.UI.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void CreateAnnotationOkAnswersOkWithTheMicroscopesFocusAndZ()
        {
            IMicroscopeManager microscope = Core.Application.ActiveMicroscopeManager;
            var annotation = new CreateAnnotationViewModel(microscope) { Name = "Site 1" };

            annotation.OKCommand.Execute(null);

            Assert.Equal(MessageDialog.Result.OK, annotation.Result);
            Assert.True(annotation.FocusVisible);
            // The focus is compared to nine decimal places of a metre rather than exactly.
            Assert.Equal(((IMicroscopeFocus)microscope).GetCurrentFocus().Meters, annotation.Focus.Meters, 9);
        }

        [Fact]
        public void SaveImageSelectionSwitchesToTiledTiffAboveThePlainTiffLimit()
        {
            var size = new SizeLength(0.001, 0.001, LinearUnit.Meters);

            Assert.Equal(ImageFormat.Tiff, new SaveImageSelectionViewModel("small", 1000, size).ImageFormat);
            // Only the second argument differs between the two calls, so the format limit lies
            // between 1000 and 100000.
            Assert.Equal(ImageFormat.TiledTiff, new SaveImageSelectionViewModel("large", 100000, size).ImageFormat);
        }

        [Fact]
        public void ThePositionParameterOfTheViewersMenuReadsItsDotDecimalsUnderADecimalCommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German writes decimals with a comma, so a parse under the current culture would
            // misread "0.001".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var position = ViewModelBase.ParsePositionFromParameter("0.001;0.002;90");

                Assert.Equal(0.002, position.Y.Value.Meters, 6);
                Assert.Equal(90, position.R.Value.Degrees, 3);
            }
            finally
            {
                // The culture is restored even on failure, so later tests run under the original
                // culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}

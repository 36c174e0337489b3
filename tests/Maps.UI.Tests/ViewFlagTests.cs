using Maps.UI.ViewModels;
using Xunit;

namespace Maps.UI.Tests
{
    /// <summary>
    /// The licence gates that the views bind: each answers no with the licence that activates nothing.
    /// </summary>
    public class ViewFlagTests
    {
        [Fact]
        public void OpenDialogHidesNewProjectWithoutTheLicenceToCreateProjects()
        {
            // The dialog opens once the core is up. The project history that the program passes touches WPF in its
            // constructor; the licence rule does not read it.
            Assert.NotNull(Core.Application);
            var open = new OpenProjectViewModel(null);

            Assert.False(open.ShowNewProjectVisible);
        }

        [Fact]
        public void ChannelColourIsNotLicensedWithoutTheColourCorrelationLicence()
        {
            var channels = new MultiChannelCorrelationViewModel(Core.Application.ImageAnalysisManager, Core.Application.ImagePyramidManager);

            Assert.False(channels.IsColorCorrelationLicensed);
        }
    }
}

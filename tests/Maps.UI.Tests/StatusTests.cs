/*
 * Checks that the About view model, built on the shared test application, lists the application
 * and imaging versions first and also lists the simulated microscope's plugin and model entries.
 */
using System.Linq;
using Maps.UI.ViewModels;
using Xunit;

namespace Maps.UI.Tests
{
    public class StatusTests
    {
        [Fact]
        public void AboutListsTheApplicationPluginAndMicroscopeVersions()
        {
            var about = new AboutViewModel(Core.Application);

            Assert.Equal(new[] { "Application", "Imaging" }, about.Versions.Take(2).Select(v => v.Item1));
            Assert.Contains(about.Versions, v => v.Item1 == "Simulated microscope Plugin");
            Assert.Contains(about.Versions, v => v.Item1 == "Microscope Model" && v.Item2 == "Simulated microscope");
        }
    }
}

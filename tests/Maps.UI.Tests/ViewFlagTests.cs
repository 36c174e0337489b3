using Maps.UI.ViewModels;
using Xunit;

namespace Maps.UI.Tests
{
    /// <summary>
    /// The licence gates that the views bind answer no with the licence that activates nothing.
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
    }
}

// Stand-in for the plug-in framework's z-stack browser settings: the grid of stacks and the image memory budget.
namespace Maps.Plugins.Interfaces.Services
{
    public class ZStackBrowserSettings
    {
        public int NumColumns { get; set; } = 3;

        public int NumRows { get; set; } = 3;

        public int MaxImagesCapacityMB { get; set; } = 512;
    }
}

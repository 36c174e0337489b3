/*
 * Holds the tile layer, selection, plane index and all-planes flag that
 * ManualStitchAlignmentAppState reads. The constructor sets every value, and nothing else in the
 * class changes them afterwards.
 */
namespace Maps.UI.ViewModels
{
    using Rendario.Applications.Perseus.Project;

    public class ManualStitchAlignmentData : Maps.Plugins.Interfaces.Services.IApplicationData
    {
        public ManualStitchAlignmentData(TileLayer tileLayer, TileLayerSelection selection, int planeIndex, bool useAllPlanes)
        {
            this.TileLayer = tileLayer;
            this.Selection = selection;
            this.PlaneIndex = planeIndex;
            this.UseAllPlanes = useAllPlanes;
        }

        public TileLayer TileLayer { get; private set; }
        public TileLayerSelection Selection { get; private set; }
        public int PlaneIndex { get; private set; }
        public bool UseAllPlanes { get; private set; }

    }
}

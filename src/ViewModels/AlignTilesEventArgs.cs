/*
 * Carries the arguments of a tile alignment request and of its completion: the tile layer, the
 * plane index, the tile selection and whether all planes are used. The constructor sets each value
 * once, and it is read-only afterwards.
 */
using Rendario.Applications.Perseus.Project;
using System;

namespace Maps.UI.ViewModels
{
    public class AlignTilesEventArgs : EventArgs
    {
		public AlignTilesEventArgs(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            TileLayer = tileLayer;
            PlaneIndex = planeIndex;
            Selection = selection;
            UseAllPlanes = useAllPlanes;
        }

        public TileLayer TileLayer { get; private set; }
        public int PlaneIndex { get; private set; }
		public TileLayerSelection Selection { get; private set; }
        public bool UseAllPlanes { get; private set; }
    }

    /// <summary>
    /// Holds the same values as AlignTilesEventArgs, with the selection under the name
    /// TileLayerSelection, plus a Canceled flag that separates an aborted alignment from a finished
    /// one.
    /// </summary>
    public class TileAlignmentDoneEventArgs : EventArgs
    {
		public TileAlignmentDoneEventArgs(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes, bool canceled)
        {
            TileLayer = tileLayer;
            TileLayerSelection = selection;
            PlaneIndex = planeIndex;
            UseAllPlanes = useAllPlanes;
            Canceled = canceled;
        }

		public TileLayer TileLayer { get; private set; }
		public TileLayerSelection TileLayerSelection { get; private set; }
        public int PlaneIndex { get; private set; }
        public bool UseAllPlanes { get; private set; }
        public bool Canceled { get; private set; }
    }
}

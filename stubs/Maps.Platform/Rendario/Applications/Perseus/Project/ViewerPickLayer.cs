// Stand-in for the application core's layer hit by a pick in the viewer: the layer, where in it (0..1 from the left and the top) and the tiles hit.
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public class ViewerPickLayer
    {
        public ViewerPickLayer(object layer, double normalizedX, double normalizedY)
        {
            Layer = layer;
            NormalizedX = normalizedX;
            NormalizedY = normalizedY;
        }

        /// <summary>The plug-in adapter of the layer.</summary>
        public object Layer { get; }

        public double NormalizedX { get; }

        public double NormalizedY { get; }

        public List<ViewerPickTile> Tiles { get; } = new List<ViewerPickTile>();
    }
}

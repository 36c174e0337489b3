// Stand-in for the display client's drag handle of a layer: where it is in the viewer and which edges it moves.
namespace Rendario.Imaging.DisplayClient
{
    public class DragHandlerPoint
    {
        public DragHandlerPoint(System.Windows.Point viewerPoint, EdgeMode edge)
        {
            ViewerPoint = viewerPoint;
            Edge = edge;
        }

        public System.Windows.Point ViewerPoint { get; }

        public EdgeMode Edge { get; }
    }
}

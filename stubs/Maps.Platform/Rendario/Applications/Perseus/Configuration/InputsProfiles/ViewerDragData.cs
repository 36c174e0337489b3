// Stand-in for the application core's area dragged out in the viewer: its position in stage meters, size and the viewer rotation.
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public class ViewerDragData
    {
        public ViewerDragData(double x, double y, Length width, Length height, Angle viewerRotation)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            ViewerRotation = viewerRotation;
        }

        public double X { get; }

        public double Y { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Angle ViewerRotation { get; }
    }
}

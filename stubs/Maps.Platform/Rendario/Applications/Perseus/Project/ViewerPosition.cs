// Stand-in for the application core's position in the viewer, in client pixels.
namespace Rendario.Applications.Perseus.Project
{
    public class ViewerPosition
    {
        public ViewerPosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}

// Stand-in for the application core's conversion of WPF point arrays to GDI+ ones.
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Perseus.Base.Types
{
    public static class PointArrayConversions
    {
        public static PointF[] ToPointFArray(this System.Windows.Point[] points)
        {
            return points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
        }
    }
}

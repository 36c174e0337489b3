// Stand-in for the plug-in framework's vector graphic of connected points.
using System.Collections.Generic;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class PolyLine : Rendario.Imaging.DisplayClient.VectorObject
    {
        public PolyLine(IEnumerable<PointLength> points, bool closeFigure = false)
        {
            Points = new List<PointLength>(points);
            CloseFigure = closeFigure;
        }

        public List<PointLength> Points { get; }
    }
}

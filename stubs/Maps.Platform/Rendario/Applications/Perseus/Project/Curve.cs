// Stand-in for the application core's holder outline shape: a smooth curve through points on the holder.
using System.Collections.Generic;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class Curve : Rendario.Imaging.DisplayClient.VectorObject
    {
        public List<PointLength> Points { get; } = new List<PointLength>();
    }
}

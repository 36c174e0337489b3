// Stand-in for the application core's base of shapes given by a list of points.
using System.Collections.Generic;
using System.Linq;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public abstract class PointsVectorGraphicsObject : VectorGraphicsObject
    {
        public List<System.Windows.Point> Points { get; } = new List<System.Windows.Point>();

        /// <summary>The points on the stage, for a layer at <paramref name="position"/>.</summary>
        public List<PointLength> GetPointLengths(Rendario.Applications.SAL.Position position)
        {
            return Points.Select(point => ToStage(point, position)).ToList();
        }
    }
}

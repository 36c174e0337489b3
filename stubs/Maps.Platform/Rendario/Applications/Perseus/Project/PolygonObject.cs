// Stand-in for the application core's vector graphics shape: a closed, filled polygon.
namespace Rendario.Applications.Perseus.Project
{
    public class PolygonObject : PointsVectorGraphicsObject
    {
        public double FillOpacity { get; set; }
    }
}

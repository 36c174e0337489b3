// Stand-in for the application core's vector graphics shape: an open line through points.
namespace Rendario.Applications.Perseus.Project
{
    public class PolyLineObject : PointsVectorGraphicsObject
    {
    }
}

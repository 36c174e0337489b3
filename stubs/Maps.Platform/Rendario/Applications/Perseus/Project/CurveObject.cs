// Stand-in for the application core's vector graphics shape: a smooth curve through points.
namespace Rendario.Applications.Perseus.Project
{
    public class CurveObject : PointsVectorGraphicsObject
    {
        public float Tension { get; set; } = 0.5f;
    }
}

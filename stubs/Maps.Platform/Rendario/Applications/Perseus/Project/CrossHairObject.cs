// Stand-in for the application core's vector graphics shape: a cross, upright or diagonal.
namespace Rendario.Applications.Perseus.Project
{
    public class CrossHairObject : BoxVectorGraphicsObject
    {
        public bool IsDiagonal { get; set; }
    }
}

// Stand-in for the application core's vector graphics shape: a filled rectangle.
namespace Rendario.Applications.Perseus.Project
{
    public class RectangleObject : BoxVectorGraphicsObject
    {
        public double FillOpacity { get; set; }
    }
}

// Stand-in for the application core's vector graphics shape: a filled ellipse, or an arc of it.
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Rendario.Applications.Perseus.Project
{
    public class EllipseObject : BoxVectorGraphicsObject
    {
        public double FillOpacity { get; set; }

        /// <summary>Where the arc starts; Angle.Empty for a whole ellipse.</summary>
        public Angle StartAngle { get; set; }

        public Angle SweepAngle { get; set; }
    }
}

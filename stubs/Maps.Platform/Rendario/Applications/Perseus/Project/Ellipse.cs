// Stand-in for the application core's holder outline shape: an ellipse on the holder, or an arc of it.
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class Ellipse : Rendario.Imaging.DisplayClient.VectorObject
    {
        public Ellipse(FovRectangle fovRectangle)
        {
            FovRectangle = fovRectangle;
        }

        /// <summary>The box around the ellipse.</summary>
        public FovRectangle FovRectangle { get; }

        /// <summary>Where the arc starts; Angle.Empty for a whole ellipse.</summary>
        public Angle StartAngle { get; set; }

        public Angle SweepAngle { get; set; }
    }
}

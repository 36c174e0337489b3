// Stand-in for the application core's factory of fields of view from points and sizes of the stage.
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Interfaces.Extensions
{
    public static class FovRectangleFactory
    {
        public static FovRectangle Create(PointLength center, SizeLength size, Rendario.Types.Angle angle = null, Rendario.Types.Angle rotationAngle = null)
        {
            var rect = new FovRectangle(center.X.ToBaseType(), center.Y.ToBaseType(), size.Width.ToBaseType(), size.Height.ToBaseType());
            if (angle != null)
            {
                rect.Angle = angle.ToPluginType();
            }
            if (rotationAngle != null)
            {
                rect.RotationAngle = rotationAngle.ToPluginType();
            }
            return rect;
        }

        public static FovRectangle FromTopLeft(PointLength topLeft, SizeLength size)
        {
            var center = new PointLength(topLeft.X + size.Width / 2, topLeft.Y - size.Height / 2);
            return Create(center, size);
        }
    }
}

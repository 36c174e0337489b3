// Stand-in for the application core's field of view: a rectangle on the stage given by its centre and size in meters (Y up), with the stage angle and the viewer rotation it was seen at.
using System;
using System.Linq;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    public class FovRectangle : IFovRectangle
    {
        private double x;
        private double y;
        private double width;
        private double height;
        private double angle;
        private double rotationAngle;

        public FovRectangle()
        {
        }

        public FovRectangle(FovRectangle other)
        {
            x = other.x;
            y = other.y;
            width = other.width;
            height = other.height;
            angle = other.angle;
            rotationAngle = other.rotationAngle;
        }

        public FovRectangle(Length x, Length y, Length width, Length height)
            : this(x, y, width, height, default(Angle))
        {
        }

        public FovRectangle(Length x, Length y, Length width, Length height, Angle angle)
        {
            this.x = x.Meters;
            this.y = y.Meters;
            this.width = width.Meters;
            this.height = height.Meters;
            this.angle = angle.Radians;
        }

        /// <summary>The centre.</summary>
        public LengthValue X
        {
            get { return new LengthValue(x); }
            set { x = value.Meters; }
        }

        /// <summary>The centre.</summary>
        public LengthValue Y
        {
            get { return new LengthValue(y); }
            set { y = value.Meters; }
        }

        public LengthValue Width
        {
            get { return new LengthValue(width); }
            set { width = value.Meters; }
        }

        public LengthValue Height
        {
            get { return new LengthValue(height); }
            set { height = value.Meters; }
        }

        public LengthValue Left => new LengthValue(x - width / 2);

        public LengthValue Right => new LengthValue(x + width / 2);

        public LengthValue Top => new LengthValue(y + height / 2);

        public LengthValue Bottom => new LengthValue(y - height / 2);

        /// <summary>The stage rotation the rectangle was seen at.</summary>
        public AngleValue Angle
        {
            get { return new AngleValue(angle); }
            set { angle = value.Radians; }
        }

        /// <summary>The viewer rotation the rectangle was seen at.</summary>
        public AngleValue RotationAngle
        {
            get { return new AngleValue(rotationAngle); }
            set { rotationAngle = value.Radians; }
        }

        public static bool IsNullOrEmpty(FovRectangle rect)
        {
            return rect == null || rect.width == 0 || rect.height == 0;
        }

        /// <summary>The smallest rectangle around the points, given in meters.</summary>
        public static FovRectangle FromPointMeters(System.Windows.Point[] points)
        {
            double left = points.Min(p => p.X);
            double right = points.Max(p => p.X);
            double bottom = points.Min(p => p.Y);
            double top = points.Max(p => p.Y);
            return new FovRectangle
            {
                x = (left + right) / 2,
                y = (bottom + top) / 2,
                width = right - left,
                height = top - bottom
            };
        }

        public bool Contains(LengthValue pointX, LengthValue pointY)
        {
            return pointX.Meters >= x - width / 2 && pointX.Meters <= x + width / 2 && pointY.Meters >= y - height / 2 && pointY.Meters <= y + height / 2;
        }

        public bool Contains(FovRectangle rect)
        {
            return rect.x - rect.width / 2 >= x - width / 2 && rect.x + rect.width / 2 <= x + width / 2
                && rect.y - rect.height / 2 >= y - height / 2 && rect.y + rect.height / 2 <= y + height / 2;
        }

        public bool IntersectsWith(FovRectangle rect)
        {
            return Math.Abs(rect.x - x) * 2 < rect.width + width && Math.Abs(rect.y - y) * 2 < rect.height + height;
        }

        /// <summary>Grows the width by dx and the height by dy around the same centre.</summary>
        public void Inflate(LengthValue dx, LengthValue dy)
        {
            width += dx.Meters;
            height += dy.Meters;
        }

        public PointLength GetCenterAsPointLength()
        {
            return new PointLength(x, y, LinearUnit.Meters);
        }

        public PointLength GetTopLeftAsPointLength()
        {
            return new PointLength(x - width / 2, y + height / 2, LinearUnit.Meters);
        }

        public SizeLength GetAsSizeLength()
        {
            return new SizeLength(width, height, LinearUnit.Meters);
        }
    }
}

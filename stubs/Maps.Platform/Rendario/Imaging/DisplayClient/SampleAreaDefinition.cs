// Stand-in for the display client's sample area of a holder: a named rectangle, circle or ellipse placed by its top-left corner, in holder coordinates (Y up).
using Rendario.Types;

namespace Rendario.Imaging.DisplayClient
{
    public class SampleAreaDefinition
    {
        public enum LabelPositioning
        {
            TopRight,
            Top,
            TopLeft,
            Left,
            BottomLeft,
            Bottom,
            BottomRight,
            Right
        }

        public SampleAreaDefinition(string name, PointLength location, ShapeDefinition shape, LabelPositioning labelPosition)
        {
            Name = name;
            Location = location;
            Shape = shape;
            LabelPosition = labelPosition;
        }

        public string Name { get; }

        /// <summary>The top-left corner.</summary>
        public PointLength Location { get; }

        public ShapeDefinition Shape { get; }

        public ShapeTypeEnum ShapeType => Shape.ShapeType;

        public LabelPositioning LabelPosition { get; }

        public PointLength GetCenter()
        {
            var size = Shape.ToSizeLength();
            return new PointLength(Location.X + size.Width / 2, Location.Y - size.Height / 2);
        }

        public class ShapeDefinition
        {
            private ShapeDefinition(ShapeTypeEnum shapeType, Length width, Length height)
            {
                ShapeType = shapeType;
                Width = width;
                Height = height;
            }

            public ShapeTypeEnum ShapeType { get; }

            public Length Width { get; }

            public Length Height { get; }

            public Length Radius => Width / 2;

            public static ShapeDefinition Rectangle(Length width, Length height) => new ShapeDefinition(ShapeTypeEnum.Rectangle, width, height);

            public static ShapeDefinition Ellipse(Length width, Length height) => new ShapeDefinition(ShapeTypeEnum.Ellipse, width, height);

            public static ShapeDefinition Circle(Length radius) => new ShapeDefinition(ShapeTypeEnum.Circle, radius * 2, radius * 2);

            public SizeLength ToSizeLength() => new SizeLength(Width, Height);
        }
    }
}

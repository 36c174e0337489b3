// Stand-in for the application core's base of shapes drawn on a vector graphics layer.
using System.Drawing;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public abstract class VectorGraphicsObject
    {
        /// <summary>
        /// The unit of the shape's coordinates, which are then offsets from the layer's stage position; null for shapes
        /// given in view pixels.
        /// </summary>
        public LinearUnit Unit { get; set; }

        /// <summary>In which views (scalable, unscalable or both) the shape is drawn.</summary>
        public AllowedViewType AllowedViewType { get; set; }

        /// <summary>The outline color; null draws in the layer's color.</summary>
        public Color? OutlineColor { get; set; }

        /// <summary>A coordinate of the shape as a length in its unit.</summary>
        protected Length ToLength(double value)
        {
            return new Length(value, Unit ?? LinearUnit.Meters);
        }

        /// <summary>A point of the shape on the stage, for a layer at <paramref name="position"/>.</summary>
        protected PointLength ToStage(System.Windows.Point point, Rendario.Applications.SAL.Position position)
        {
            return new PointLength(ToLength(point.X) + new Length(position.X?.Value ?? 0), ToLength(point.Y) + new Length(position.Y?.Value ?? 0));
        }
    }
}

// Stand-in for the application core's base of shapes given by a centre, a width and a height.
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public abstract class BoxVectorGraphicsObject : VectorGraphicsObject
    {
        /// <summary>The centre of the shape.</summary>
        public System.Windows.Point Location { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>The shape's outline on the stage, for a layer at <paramref name="position"/>.</summary>
        public FovRectangle GetBounds(Rendario.Applications.SAL.Position position)
        {
            return FovRectangleFactory.Create(ToStage(Location, position), new SizeLength(ToLength(Width), ToLength(Height)));
        }
    }
}

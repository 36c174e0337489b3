// Stand-in for the application core's field of view: a rectangle on the stage that can grow.
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    public interface IFovRectangle
    {
        LengthValue Width { get; }

        LengthValue Height { get; }

        /// <summary>Grows the rectangle by the given amounts on each side.</summary>
        void Inflate(LengthValue width, LengthValue height);
    }
}

// Stand-in for the application core's layer that the user can rotate by its handle (the "lollipop") in the viewer.
using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
    public interface IRotatableLayer : IVisibleLayer
    {
        bool CanRotate { get; }

        /// <summary>Where the viewer last drew the rotation handle, in view pixels.</summary>
        Point LollipopCenter { get; set; }

        int LollipopRadius { get; set; }
    }
}

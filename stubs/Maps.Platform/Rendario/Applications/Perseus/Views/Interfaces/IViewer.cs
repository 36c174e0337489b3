// Stand-in for the application core's viewer as the core sees it: what it shows and how it is turned.
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        FovRectangle ActualFieldOfView { get; }

        Angle ViewerRotation { get; }
    }
}

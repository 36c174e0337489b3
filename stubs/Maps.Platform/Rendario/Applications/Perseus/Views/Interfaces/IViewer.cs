// Stand-in for the application core's viewer as the core sees it: what it shows and how it is turned; it centres
// on a point keeping its zoom, reports the areas selected in it and draws the polygon at the mouse.
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        FovRectangle ActualFieldOfView { get; }

        Angle ViewerRotation { get; }

        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;

        void CenterOn(FovRectangle fovRect, bool animate = false);

        void UpdatePolygonPointsOnCurrentLocation(Rendario.Types.StagePointGraphic graphic);
    }
}

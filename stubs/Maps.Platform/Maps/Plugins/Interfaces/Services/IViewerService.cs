// Stand-in for the plug-in framework's viewer service: moves, zooms and turns the main viewer, and reports its
// field of view and rotation.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Rendario.Applications.Perseus.Views.Interfaces;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerService
    {
        event EventHandler<EventArgs<FovRectangle>> CurrentFovChanged;

        event EventHandler<EventArgs<Angle>> ViewerRotationChanged;

        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;

        void CenterAndZoomOn(FovRectangle fov, bool animate = false);

        void CenterAndZoomOn(IVisibleLayer layer, bool animate = false);

        void CenterOn(FovRectangle fov, bool animate = false);

        void RotateTo(IVisibleLayer layer, bool animate = false);

        void RotateViewer(float degrees, bool withPreview);

        FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> layers);

        FovRectangle GetEncapsulatingFov(IVisibleLayer layer);

        /// <summary>The field of view given in the layer's own frame, placed on the stage.</summary>
        FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer layer);

        bool ContainsFully(FovRectangle fov);

        void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic);

        /// <summary>The main viewer: its area selections are reported, and it draws the polygon at the mouse.</summary>
        void SetViewer(IViewer viewer);
    }
}

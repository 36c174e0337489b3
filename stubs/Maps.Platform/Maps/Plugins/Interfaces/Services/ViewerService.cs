// Stand-in for the plug-in framework's viewer service. It keeps the field of view and rotation asked for and
// reports them (the viewer view model follows the reports), takes a layer's field of view from its visible
// bounds, and passes polygon and area-selection notices between viewer and callers. The rectangle geometry it
// needs (joining rectangles, placing one in a layer's frame, containment) is given to it by the core.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerService : IViewerService
    {
        private readonly Func<IEnumerable<FovRectangle>, FovRectangle> encapsulate;
        private readonly Func<FovRectangle, IVisibleLayer, FovRectangle> relativeFov;
        private readonly Func<FovRectangle, FovRectangle, bool> containsFully;

        /// <param name="encapsulate">The smallest field of view holding all the given ones.</param>
        /// <param name="relativeFov">A field of view given in a layer's frame, placed on the stage.</param>
        /// <param name="containsFully">Whether the first field of view holds all of the second.</param>
        public ViewerService(Func<IEnumerable<FovRectangle>, FovRectangle> encapsulate, Func<FovRectangle, IVisibleLayer, FovRectangle> relativeFov,
            Func<FovRectangle, FovRectangle, bool> containsFully)
        {
            this.encapsulate = encapsulate;
            this.relativeFov = relativeFov;
            this.containsFully = containsFully;
        }

        public FovRectangle CurrentFov { get; private set; }

        public Angle ViewerRotation { get; private set; }

        public event EventHandler<EventArgs<FovRectangle>> CurrentFovChanged;

        public event EventHandler<EventArgs<Angle>> ViewerRotationChanged;

        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;

        /// <summary>Asks the viewer to draw the polygon at the mouse.</summary>
        public event EventHandler<StagePointGraphic> PolygonPointsUpdateRequested;

        public void CenterAndZoomOn(FovRectangle fov, bool animate = false)
        {
            CurrentFov = fov;
            CurrentFovChanged?.Invoke(this, new EventArgs<FovRectangle>(fov));
        }

        public void CenterAndZoomOn(IVisibleLayer layer, bool animate = false)
        {
            CenterAndZoomOn(GetEncapsulatingFov(layer), animate);
        }

        public void CenterOn(FovRectangle fov, bool animate = false)
        {
            CenterAndZoomOn(fov, animate);
        }

        public void RotateTo(IVisibleLayer layer, bool animate = false)
        {
            RotateViewer((float)layer.LayerRotation.Degrees, false);
        }

        public void RotateViewer(float degrees, bool withPreview)
        {
            ViewerRotation = Angle.FromDegrees(degrees);
            ViewerRotationChanged?.Invoke(this, new EventArgs<Angle>(ViewerRotation));
        }

        public FovRectangle GetEncapsulatingFov(IVisibleLayer layer)
        {
            return layer.GetVisibleBounds();
        }

        public FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> layers)
        {
            return encapsulate(layers.Select(l => l.GetVisibleBounds()).ToList());
        }

        public FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer layer)
        {
            return relativeFov(fov, layer);
        }

        public bool ContainsFully(FovRectangle fov)
        {
            return CurrentFov != null && containsFully(CurrentFov, fov);
        }

        public void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic)
        {
            PolygonPointsUpdateRequested?.Invoke(this, graphic);
        }

        /// <summary>Passes on an area the user selected in the viewer.</summary>
        public void OnAreaSelectionMade(AreaSelectionMadeEventArgs e)
        {
            AreaSelectionMade?.Invoke(this, e);
        }
    }
}

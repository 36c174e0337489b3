// Stand-in for the plug-in framework's viewer service. It reports the field of view and rotation asked for (the
// viewer view model follows the reports) and keeps the rotation; its current field of view is the one the main
// viewer shows. It takes a layer's field of view from its visible bounds, and passes polygon and area-selection
// notices between the main viewer and callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Rendario.Applications.Perseus.Views.Interfaces;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerService : IViewerService
    {
        private IViewer viewer;

        /// <summary>The field of view the main viewer shows; null while there is no main viewer.</summary>
        public FovRectangle CurrentFov => viewer?.ActualFieldOfView;

        public Angle ViewerRotation { get; private set; }

        public event EventHandler<EventArgs<FovRectangle>> CurrentFovChanged;

        public event EventHandler<EventArgs<Angle>> ViewerRotationChanged;

        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;

        public void CenterAndZoomOn(FovRectangle fov, bool animate = false)
        {
            CurrentFovChanged?.Invoke(this, new EventArgs<FovRectangle>(fov));
        }

        public void CenterAndZoomOn(IVisibleLayer layer, bool animate = false)
        {
            CenterAndZoomOn(GetEncapsulatingFov(layer), animate);
        }

        public void CenterOn(FovRectangle fov, bool animate = false)
        {
            // The main viewer centres on the rectangle's centre and keeps its zoom.
            if (viewer != null)
            {
                viewer.CenterOn(fov, animate);
            }
            else
            {
                CenterAndZoomOn(fov, animate);
            }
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
            var points = layers.Select(l => l.GetVisibleBounds())
                .SelectMany(f => new[] { new System.Windows.Point(f.Left.Meters, f.Top.Meters), new System.Windows.Point(f.Right.Meters, f.Bottom.Meters) })
                .ToArray();
            return FovRectangle.FromPointMeters(points);
        }

        public FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer layer)
        {
            // The rectangle is given in the layer's frame: turned by the layer's rotation and moved by its
            // stage position.
            double angle = layer.LayerRotation?.Radians ?? 0;
            double x = fov.X.Meters * Math.Cos(angle) - fov.Y.Meters * Math.Sin(angle) + (layer.StagePosition.X?.Value ?? 0);
            double y = fov.X.Meters * Math.Sin(angle) + fov.Y.Meters * Math.Cos(angle) + (layer.StagePosition.Y?.Value ?? 0);
            return new FovRectangle(Length.FromMeters(x), Length.FromMeters(y), fov.Width, fov.Height, Angle.FromRadians(fov.Angle.Radians + angle));
        }

        public bool ContainsFully(FovRectangle fov)
        {
            return CurrentFov != null && CurrentFov.Contains(fov);
        }

        public void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic)
        {
            viewer?.UpdatePolygonPointsOnCurrentLocation(graphic);
        }

        public void SetViewer(IViewer viewer)
        {
            this.viewer = viewer;
            viewer.AreaSelectionMade += (sender, e) => AreaSelectionMade?.Invoke(this, e);
        }
    }
}

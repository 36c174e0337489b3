// Stand-in for the plug-in framework's viewer objects: no plug-in here adds painters, for a layer or free, so the
// viewer paints none of them; and the cursor outline the viewer draws at the mouse, reported on each change so
// the viewer redraws.
using System;
using System.Drawing;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerObjectsService : IViewerObjectsService
    {
        public StagePointGraphic CursorGraphics { get; private set; }

        public event EventHandler SomethingChanged;

        public event EventHandler CursorGraphicsChanged;

        public void PaintForLayer(Graphics graphics, object viewportTransform, Guid layerGuid)
        {
        }

        public void PaintFree(Graphics graphics, object viewportTransform, Guid layerGuid)
        {
        }

        public void SetCursorGraphics(StagePointGraphic graphics)
        {
            CursorGraphics = graphics;
            CursorGraphicsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ResetCursorGraphics()
        {
            SetCursorGraphics(null);
        }
    }
}

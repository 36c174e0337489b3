// Stand-in for the plug-in framework's viewer objects: plug-ins add painters, for a layer or free (Guid.Empty),
// that the viewer calls with its graphics and viewport transform; and the cursor outline the viewer draws at the
// mouse. Each change is reported so the viewer redraws.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerObjectsService : IViewerObjectsService
    {
        private readonly List<KeyValuePair<Guid, Action<Graphics, object>>> painters = new List<KeyValuePair<Guid, Action<Graphics, object>>>();

        public StagePointGraphic CursorGraphics { get; private set; }

        public event EventHandler SomethingChanged;

        public event EventHandler CursorGraphicsChanged;

        /// <summary>Adds a painter for the layer (Guid.Empty for free objects); disposing the result removes it.</summary>
        public IDisposable AddPainter(Guid layerGuid, Action<Graphics, object> paint)
        {
            var entry = new KeyValuePair<Guid, Action<Graphics, object>>(layerGuid, paint);
            lock (painters)
            {
                painters.Add(entry);
            }
            SomethingChanged?.Invoke(this, EventArgs.Empty);
            return new Removal(() =>
            {
                lock (painters)
                {
                    painters.Remove(entry);
                }
                SomethingChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void PaintForLayer(Graphics graphics, object viewportTransform, Guid layerGuid)
        {
            Paint(graphics, viewportTransform, layerGuid);
        }

        public void PaintFree(Graphics graphics, object viewportTransform, Guid layerGuid)
        {
            Paint(graphics, viewportTransform, layerGuid);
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

        private void Paint(Graphics graphics, object viewportTransform, Guid layerGuid)
        {
            List<Action<Graphics, object>> toPaint;
            lock (painters)
            {
                toPaint = painters.Where(p => p.Key == layerGuid).Select(p => p.Value).ToList();
            }
            foreach (var paint in toPaint)
            {
                paint(graphics, viewportTransform);
            }
        }

        private class Removal : IDisposable
        {
            private Action remove;

            public Removal(Action remove)
            {
                this.remove = remove;
            }

            public void Dispose()
            {
                remove?.Invoke();
                remove = null;
            }
        }
    }
}

// Stand-in for the display client's input layer: receives the mouse input that the display control routes to it.
using System.Drawing;
using System.Windows.Forms;

namespace Rendario.Imaging.DisplayClient
{
    public abstract class InputLayer : LayerImpl
    {
        /// <summary>Returns the cursor to show over point for binding index, or null to leave it to other layers.</summary>
        public virtual Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, Point point, int index) => null;

        /// <summary>Returns true to take the drag that started at start and is now at point.</summary>
        public virtual bool DragStarted(ILayerMgrInternal mgr, Rectangle client, Point start, Point point, int index) => false;

        /// <summary>Returns true (as a layer does unless it declines) to take the press, so that no other layer gets it.</summary>
        public virtual bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index) => true;

        public virtual void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
        }

        public virtual void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
        }

        public virtual void MouseWheel(ILayerMgrInternal mgr, Rectangle client, Point point, double delta, int index)
        {
        }

        public virtual void CoordinatesChanged(ILayerMgrInternal mgr, Rectangle client)
        {
        }

        public virtual void OnMouseLeave()
        {
        }
    }
}

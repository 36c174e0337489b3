// Stand-in for the display client's drawing layer: an input layer that the display control asks to paint with GDI+.
using System.Drawing;

namespace Rendario.Imaging.DisplayClient
{
    public abstract class InputOutputLayer : InputLayer
    {
        public virtual void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
        }

        /// <summary>Asks the display control that holds this layer to repaint.</summary>
        public void Invalidate()
        {
            Owner?.Invalidate();
        }
    }
}

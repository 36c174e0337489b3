// Stand-in for the display client's layer: an item of the display control that knows the control once it is added.
using System;

namespace Rendario.Imaging.DisplayClient
{
    public abstract class Layer : IDisposable
    {
        /// <summary>The display control that holds this layer, null while it is not added.</summary>
        protected internal ILayerMgrInternal Owner { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Owner = null;
        }
    }
}

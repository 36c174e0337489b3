// Stand-in for the application core's event arguments naming the layer whose image pyramid changed.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class PyramidChangedEventArgs : EventArgs
    {
        public PyramidChangedEventArgs(Guid layerGuid)
        {
            LayerGuid = layerGuid;
        }

        public Guid LayerGuid { get; }
    }
}

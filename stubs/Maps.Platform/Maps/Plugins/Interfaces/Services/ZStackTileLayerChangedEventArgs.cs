// Stand-in for the plug-in framework's notice that the z-stack browser shows another tile set or plane.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class ZStackTileLayerChangedEventArgs : EventArgs
    {
        public ZStackTileLayerChangedEventArgs(ITileLayer newLayer, int newPlaneIndex)
        {
            NewLayer = newLayer;
            NewPlaneIndex = newPlaneIndex;
        }

        public ITileLayer NewLayer { get; }

        public int NewPlaneIndex { get; }
    }
}

// Stand-in for the plug-in framework's request to stitch a tile set by hand.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class InitiateStitchingEventArgs : EventArgs
    {
        public InitiateStitchingEventArgs(ITileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }
    }
}

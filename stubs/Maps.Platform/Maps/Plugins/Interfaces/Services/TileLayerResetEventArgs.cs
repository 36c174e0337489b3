// Stand-in for the plug-in framework's notice that a tile set was reset.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class TileLayerResetEventArgs : EventArgs
    {
        public TileLayerResetEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }
    }
}

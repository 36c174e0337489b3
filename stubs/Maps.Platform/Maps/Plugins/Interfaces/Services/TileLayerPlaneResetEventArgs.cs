// Stand-in for the plug-in framework's notice that one plane of a tile set was reset.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class TileLayerPlaneResetEventArgs : EventArgs
    {
        public TileLayerPlaneResetEventArgs(TileLayer tileLayer, int plane)
        {
            TileLayer = tileLayer;
            Plane = plane;
        }

        public TileLayer TileLayer { get; }

        public int Plane { get; }
    }
}

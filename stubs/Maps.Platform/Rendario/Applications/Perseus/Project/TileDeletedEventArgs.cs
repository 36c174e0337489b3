// Stand-in for the application core's notice that a tile of a tile set was removed.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class TileDeletedEventArgs : EventArgs
    {
        public TileDeletedEventArgs(TileLayer tileLayer, TileData tile)
        {
            TileLayer = tileLayer;
            Tile = tile;
        }

        public TileLayer TileLayer { get; }

        public TileData Tile { get; }
    }
}

// Stand-in for the application core's event arguments of a property change of a selected tile.
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class TilePropertyChangedEventArgs : EventArgs
    {
        public TilePropertyChangedEventArgs(TileData tile, string propertyName)
        {
            Tile = tile;
            PropertyName = propertyName;
        }

        public TileData Tile { get; }

        public string PropertyName { get; }
    }
}

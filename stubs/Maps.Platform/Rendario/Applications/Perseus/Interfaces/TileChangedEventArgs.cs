// Stand-in for the application core's event arguments of a property change of a tile.
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class TileChangedEventArgs : EventArgs
    {
        public TileChangedEventArgs(TileData tileData, string propertyName)
        {
            TileData = tileData;
            PropertyName = propertyName;
        }

        public TileData TileData { get; }

        public string PropertyName { get; }
    }
}

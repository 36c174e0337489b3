// Stand-in for the application core's event arguments of a property change of a tile layer.
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class TileLayerChangedEventArgs : EventArgs
    {
        public TileLayerChangedEventArgs(TileLayer tileLayer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            TileLayer = tileLayer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public TileLayer TileLayer { get; }

        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }
}

// Stand-in for the application core's event arguments of a property change of a selected tile.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class TilePropertyChangedEventArgs : EventArgs
    {
    }
}

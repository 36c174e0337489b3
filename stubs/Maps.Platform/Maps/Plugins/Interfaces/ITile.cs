// Stand-in for the plug-in framework's tile of a tile set.
using System;

namespace Maps.Plugins.Interfaces
{
    public interface ITile
    {
        Guid TileLayerGuid { get; }

        int Column { get; }

        int Row { get; }

        bool Queued { get; }
    }
}

// Stand-in for the plug-in framework's named list of tiles that a plug-in hands to the tile selection workflow.
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISelectedTileList
    {
        string Name { get; set; }

        IEnumerable<ITile> SelectedTiles { get; }

        void ClearTiles();

        void AddTiles(IEnumerable<ITile> tiles);
    }
}

// Stand-in for the plug-in framework's selection as plug-ins see it: the current layer, the selected layers
// and the selected tiles.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }

        IList<ILayer> SelectedLayers { get; }

        IList<ITile> SelectedTiles { get; }

        event EventHandler CurrentLayerChanged;

        event EventHandler SelectedLayersChanged;

        event EventHandler SelectedTilesChanged;

        void SelectLayer(ILayer layer);

        void SelectTiles(IEnumerable<ITile> tiles, bool suppressEvents);

        void ClearSelectedTiles();
    }
}

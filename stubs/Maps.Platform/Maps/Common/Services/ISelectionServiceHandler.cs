// Stand-in for the plug-in framework's selection as the core drives it: selecting, adding and removing layers.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.Services
{
    public interface ISelectionServiceHandler
    {
        ILayer CurrentLayer { get; }

        IList<ILayer> SelectedLayers { get; }

        event EventHandler CurrentLayerChanged;

        event EventHandler SelectedLayersChanged;

        /// <summary>Makes the layer the only selected one (none for null).</summary>
        void Select(ILayer layer, bool userAction = true);

        /// <summary>Makes these the selected layers (none for null); the last becomes the current layer.</summary>
        void Select(IEnumerable<ILayer> layers);

        /// <summary>Adds the layers to the selection.</summary>
        void ChangeSelection(IEnumerable<ILayer> layersToSelect);

        /// <summary>Adds some layers to the selection and removes others.</summary>
        void ChangeSelection(IEnumerable<ILayer> layersToSelect, IEnumerable<ILayer> layersToUnselect);
    }
}

// Stand-in for the plug-in framework's selection: keeps the selected layers (the last one picked is the current
// layer, also the project's), marks them IsSelected, the selected tiles and the selection mode, and raises a change event for each
// (for tiles, unless the caller suppresses events).
// The core works with its own layers; plug-ins (ISelectionService) see them as adapters.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class SelectionService : ISelectionService, ISelectionServiceHandler, ISelectionModeToggle
    {
        private readonly Func<Guid, ILayer> findLayer;
        private readonly Func<ILayer, ILayer> createAdapter;
        private readonly Action<ILayer> setProjectCurrentLayer;
        private readonly List<ILayer> selected = new List<ILayer>();
        private readonly List<ITile> selectedTiles = new List<ITile>();
        private SelectionMode selectionMode;

        /// <param name="findLayer">Finds a layer of the current project by Guid.</param>
        /// <param name="createAdapter">Makes the plug-in view (adapter) of a layer.</param>
        /// <param name="setProjectCurrentLayer">Makes a layer the current layer of the current project.</param>
        public SelectionService(Func<Guid, ILayer> findLayer, Func<ILayer, ILayer> createAdapter, Action<ILayer> setProjectCurrentLayer)
        {
            this.findLayer = findLayer;
            this.createAdapter = createAdapter;
            this.setProjectCurrentLayer = setProjectCurrentLayer;
        }

        public ILayer CurrentLayer { get; private set; }

        public IList<ILayer> SelectedLayers => selected.ToList().AsReadOnly();

        public IList<ITile> SelectedTiles => selectedTiles.ToList().AsReadOnly();

        public SelectionMode SelectionMode
        {
            get => selectionMode;
            set
            {
                if (selectionMode != value)
                {
                    selectionMode = value;
                    SelectionModeChanged?.Invoke(this, new SelectionEventArgs(value));
                }
            }
        }

        ILayer ISelectionService.CurrentLayer => CurrentLayer == null ? null : createAdapter(CurrentLayer);

        IList<ILayer> ISelectionService.SelectedLayers => selected.Select(createAdapter).ToList().AsReadOnly();

        public event EventHandler CurrentLayerChanged;

        public event EventHandler SelectedLayersChanged;

        public event EventHandler SelectedTilesChanged;

        public event EventHandler<SelectionEventArgs> SelectionModeChanged;

        public void Select(ILayer layer, bool userAction = true)
        {
            SetSelection(layer == null ? new ILayer[0] : new[] { layer }, layer);
        }

        public void Select(IEnumerable<ILayer> layers)
        {
            var list = layers?.ToList() ?? new List<ILayer>();
            SetSelection(list, list.LastOrDefault());
        }

        public void ChangeSelection(IEnumerable<ILayer> layersToSelect)
        {
            ChangeSelection(layersToSelect, new ILayer[0]);
        }

        public void ChangeSelection(IEnumerable<ILayer> layersToSelect, IEnumerable<ILayer> layersToUnselect)
        {
            var added = layersToSelect.ToList();
            var removed = layersToUnselect.ToList();
            var list = selected.Concat(added).Distinct().Where(l => !removed.Contains(l)).ToList();
            ILayer current = added.LastOrDefault(l => !removed.Contains(l))
                ?? (list.Contains(CurrentLayer) ? CurrentLayer : list.LastOrDefault());
            SetSelection(list, current);
        }

        void ISelectionService.SelectLayer(ILayer layer)
        {
            Select(layer == null ? null : findLayer(layer.Guid) ?? layer);
        }

        public void SelectTiles(IEnumerable<ITile> tiles, bool suppressEvents)
        {
            selectedTiles.Clear();
            selectedTiles.AddRange(tiles);
            if (!suppressEvents)
            {
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ClearSelectedTiles()
        {
            selectedTiles.Clear();
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetSelection(IList<ILayer> layers, ILayer current)
        {
            bool layersChanged = !layers.SequenceEqual(selected);
            foreach (ILayer layer in selected.Except(layers).ToList())
            {
                layer.IsSelected = false;
            }
            foreach (ILayer layer in layers)
            {
                layer.IsSelected = true;
            }
            selected.Clear();
            selected.AddRange(layers);
            bool currentChanged = !ReferenceEquals(current, CurrentLayer);
            CurrentLayer = current;
            setProjectCurrentLayer(current);
            if (layersChanged)
            {
                SelectedLayersChanged?.Invoke(this, EventArgs.Empty);
            }
            if (currentChanged)
            {
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

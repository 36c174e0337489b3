// Stand-in for the plug-in framework's layer action panel: an action list for each kind of layer in the open project,
// the list and layer picked, and whether the panel is asked to be open; each change is reported.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerActionPanelService : ILayerActionPanelService
    {
        private ILayer selectedLayer;
        private ILayerActionList selectedList;
        private bool panelOpenRequested;

        public LayerActionPanelService(IProjectService projectService, ILayersManagerService layersManagerService)
        {
            projectService.CurrentProjectChanged += (s, e) =>
            {
                SelectedList = null;
                Lists.Clear();
                AddLists(e.CurrentProject?.AllLayers<ILayer>() ?? Enumerable.Empty<ILayer>());
            };
            layersManagerService.LayerAdded += (s, e) => AddLists(new[] { e.Layer });
        }

        public ObservableCollection<ILayerActionList> Lists { get; } = new ObservableCollection<ILayerActionList>();

        public ILayer SelectedLayer
        {
            get => selectedLayer;
            set
            {
                if (!ReferenceEquals(selectedLayer, value))
                {
                    selectedLayer = value;
                    SelectedLayerChanged?.Invoke(this, new LayerEventArgs(value));
                }
            }
        }

        public ILayerActionList SelectedList
        {
            get => selectedList;
            set
            {
                if (!ReferenceEquals(selectedList, value))
                {
                    selectedList = value;
                    SelectedListChanged?.Invoke(this, new EventArgs<ILayerActionList>(value));
                }
            }
        }

        public bool PanelOpenRequested
        {
            get => panelOpenRequested;
            set
            {
                if (panelOpenRequested != value)
                {
                    panelOpenRequested = value;
                    PanelOpenRequestedChanged?.Invoke(this, value);
                }
            }
        }

        public event EventHandler<LayerEventArgs> SelectedLayerChanged;

        /// <summary>Adds a list for each kind of the layers that has none yet.</summary>
        private void AddLists(IEnumerable<ILayer> layers)
        {
            foreach (Type layerType in layers.Select(layer => layer.GetLayerForAdapter().GetType()).Distinct().ToList())
            {
                if (!Lists.OfType<LayerActionList>().Any(list => list.LayerType == layerType))
                {
                    Lists.Add(new LayerActionList(layerType));
                }
            }
        }

        public event EventHandler<EventArgs<ILayerActionList>> SelectedListChanged;

        public event EventHandler<bool> PanelOpenRequestedChanged;
    }
}

// Stand-in for the plug-in framework's layer action panel: the action lists plug-ins add, the list and layer
// picked, and whether the panel is asked to be open; each change is reported.
using System;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerActionPanelService : ILayerActionPanelService
    {
        private ILayer selectedLayer;
        private ILayerActionList selectedList;
        private bool panelOpenRequested;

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

        public event EventHandler<EventArgs<ILayerActionList>> SelectedListChanged;

        public event EventHandler<bool> PanelOpenRequestedChanged;
    }
}

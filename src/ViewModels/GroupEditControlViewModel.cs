/*
 * Drives a layer-group edit panel. When the selection changes, the handler runs later on the
 * dispatcher: it stores the selected layer as CurrentLayerGroup (null if it is not a group) and
 * refills InjectedControls with the plugin-provided group controls whose CanServe accepts an
 * adapter for that group. Any exception in that step is logged and shown in an unexpected-error
 * dialog instead of propagating. The CurrentLayer override sets panel visibility, and editing is
 * turned off in the offline viewer.
 */
using System;
using System.Collections.ObjectModel;

using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using ISelectionService = Maps.Plugins.Interfaces.Services.ISelectionService;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;

namespace Maps.UI.ViewModels
{
    public class GroupEditControlViewModel : BasicLayerEditControlViewModel
    {
        private IUIPluginContainer uiPluginContainer;
        private bool isOfflineViewer;
        /// <summary>
        /// These service properties look up the service on every access instead of caching it.
        /// </summary>
        private ISelectionServiceHandler selectionService { get { return MapsServices.GetService<ISelectionServiceHandler>(); } }
        private IDialogService dialogService { get { return MapsServices.GetService<IDialogService>(); } }
        private IDispatcherService dispatcherService { get { return MapsServices.GetService<IDispatcherService>(); } }
        public ObservableCollection<IGroupLayerEditControl> InjectedControls { get; set; }                

        public GroupEditControlViewModel(IPerseusApplication perseusApplication)
        {
            // The flag is read once here, and IsEditable uses the cached value afterwards.
            isOfflineViewer = perseusApplication.PerseusApplicationInfo.IsOfflineViewer;
            InjectedControls = new ObservableCollection<IGroupLayerEditControl>();
            uiPluginContainer = perseusApplication.ServiceContainer.GetService<IUIPluginContainer>();
            selectionService.CurrentLayerChanged += CurrentLayerChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                selectionService.CurrentLayerChanged -= CurrentLayerChanged;
            }

            base.OnDispose(disposing);
        }

        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            dispatcherService.BeginInvoke(() =>
            {
                try
                {
                    // The cast yields null for a non-group layer, which clears CurrentLayerGroup.
                    CurrentLayerGroup = selectionService.CurrentLayer as LayerGroup;
                    // The list is cleared on every selection change, so selecting a non-group
                    // layer leaves it empty.
                    InjectedControls.Clear();

                    var layerGroup = selectionService.CurrentLayer as LayerGroup;
                    if (layerGroup != null)
                    {
                        var layerGroupAdapter = layerGroup.CreateAdapter();

                        var injectedInterfaces = uiPluginContainer.GetControlInterfaces<IGroupLayerEditControl>();

                        // Controls are added in the container's order, each at most once per pass,
                        // and only when CanServe accepts the adapter built for this group.
                        foreach (var controlInterface in uiPluginContainer.GetControlInterfaces<IGroupLayerEditControl>())
                        {
                            if (controlInterface.CanServe(layerGroupAdapter))
                            {
                                InjectedControls.Add(controlInterface);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    const string displayMsg = "Failed to change layer selection.";
                    Log.Error(displayMsg, exc);
                    // The user is shown the error, and the panel keeps whatever state it reached
                    // before the exception.
                    dialogService.ShowUnexpectedError(displayMsg, exc, true);
                }
            });
        }

        public override bool IsEditable
        {
            get
            {
                // The offline viewer overrides any editability the base class reports.
                return base.IsEditable && !isOfflineViewer;
            }
        }

        public override ILayer CurrentLayer
        {
            get
            {
                return base.CurrentLayer;
            }
            set
            {
                base.CurrentLayer = value;
                // The panel is visible only for a layer group that is neither a HolderLayer nor a
                // HolderFiducialLayer; this is computed after the base setter, so it tests the
                // stored layer.
                this.Visible = CurrentLayer is LayerGroup && !(CurrentLayer is HolderLayer) && (!(CurrentLayer is HolderFiducialLayer));
            }
        }
        
        public string LayerHeader
        {
            get
            {
                return "Layer";
            }
        }

        private LayerGroup currentLayerGroup;
        public LayerGroup CurrentLayerGroup
        {
            get
            {
                return currentLayerGroup;
            }
            private set
            {
                // This is a reference comparison, so re-selecting the same group raises no notice.
                if (currentLayerGroup != value)
                {
                    currentLayerGroup = value;
                    OnPropertyChanged("CurrentLayerGroup");
                }
            }
        }
    }
}

/*
 * Backs the annotation layer panel. When the selection service reports a new current layer, the
 * list of edit-control view models is rebuilt on the dispatcher from UI plugins that can serve the
 * selected annotation layer. If none can, the offline plugin's controls are used instead. Status
 * icons from layer icon providers are placed on the first entry. Separately, the CurrentLayer
 * property forwards the assigned layer's PropertyChanged events under the same names, and
 * OnDispose removes both subscriptions.
 */
namespace Maps.UI.ViewModels
{
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common.Services;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;
    using Maps.Plugins.Interfaces.Logging;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Services;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Linq;
    using System.Windows.Controls;

    public class AnnotationViewModel : ViewModelBase, ILayerDependant
    {
        private readonly ILicenseService licenseService;

        private readonly ISelectionService selectionService;

        private readonly IDialogService dialogService;

        private readonly IDispatcherService dispatcherService;

        private readonly IUIPluginContainer uiPluginContainer;

        private readonly IPluginContainer pluginContainer;

        /// <summary>
        /// Read from the OfflinePluginGuid app setting. Guid.Parse throws in the constructor if the
        /// setting is missing or malformed.
        /// </summary>
        private readonly Guid offlineGuid;

        /// <summary>
        /// Replaced as a whole list rather than added to, so bindings learn of new contents only
        /// through the setter's notification.
        /// </summary>
        private List<PluginLayerEditControlViewModel> listLayerControls;

        private Rendario.Applications.Perseus.Project.ILayer currentLayer;

        public AnnotationViewModel(IPluginContainer pluginContainer)
        {
            this.licenseService = MapsServices.GetService<ILicenseService>();
            this.dialogService = MapsServices.GetService<IDialogService>();
            this.dispatcherService = MapsServices.GetService<IDispatcherService>();
            this.selectionService = MapsServices.GetService<ISelectionService>();
            this.uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();

            this.pluginContainer = pluginContainer;
            this.offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);
            this.ListLayerControls = new List<PluginLayerEditControlViewModel>();

            this.selectionService.CurrentLayerChanged += this.CurrentLayerChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.selectionService.CurrentLayerChanged -= this.CurrentLayerChanged;
                if (this.currentLayer != null)
                {
                    this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                }
            }
            base.OnDispose(disposing);
        }

        public List<PluginLayerEditControlViewModel> ListLayerControls
        {
            get
            {
                return this.listLayerControls;
            }

            private set
            {
                if (this.listLayerControls != value)
                {
                    this.listLayerControls = value;
                    this.OnPropertyChanged(nameof(this.ListLayerControls));
                }
            }
        }

        public string LayerHeader
        {
            get
            {
                return "Annotation";
            }
        }

        public bool EditEnabled
        {
            get
            {
                // Asks the license service on every read; no change notification is raised for
                // this property here.
                return this.licenseService.GetLicense(LicenseOptionName.AnnotationCreation).IsActivated;
            }
        }

        public Rendario.Applications.Perseus.Project.ILayer CurrentLayer
        {
            get
            {
                return this.currentLayer;
            }

            set
            {
                // Moves the PropertyChanged handler from the old layer to the new one, so only the
                // current layer is forwarded. DisplayName is notified too, because it reads from
                // the layer.
                if (value != this.currentLayer)
                {
                    if (this.currentLayer != null)
                    {
                        this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                    }

                    this.currentLayer = value;

                    if (this.currentLayer != null)
                    {
                        this.currentLayer.PropertyChanged += this.currentLayer_PropertyChanged;
                    }

                    this.OnPropertyChanged(nameof(this.CurrentLayer));
                    this.OnPropertyChanged(nameof(this.DisplayName));
                }
            }
        }

        /// <summary>
        /// Null when the current layer isn't an AnnotationLayer.
        /// </summary>
        public AnnotationLayer CurrentAnnotationLayer => this.currentLayer as AnnotationLayer;

        public string DisplayName
        {
            get
            {
                if (this.currentLayer != null)
                {
                    return this.currentLayer.DisplayName;
                }

                return string.Empty;
            }

            set
            {
                // Writes straight to the current layer, which must be set first.
                this.currentLayer.DisplayName = value;
                this.OnPropertyChanged(nameof(this.DisplayName));
            }
        }

        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            // The rebuild runs later on the dispatcher, so the selection is read at that point
            // rather than when the event fired.
            this.dispatcherService.BeginInvoke(() =>
                {
                    try
                    {
                        var listNewLayers = new List<PluginLayerEditControlViewModel>();
                        var selectedAnnotationLayer = this.selectionService.CurrentLayer as IAnnotationLayer;
                        if (selectedAnnotationLayer != null)
                        {
                            var controls = this.uiPluginContainer
                                .GetControlInterfaces<IAnnotationLayerEditControl>()
                                .Where(c => c.CanServe(selectedAnnotationLayer));
                            // Falls back to the offline plugin's controls when no control can
                            // serve the layer.
                            if (!controls.Any())
                            {
                                controls = this.uiPluginContainer
                                    .GetControlInterfaces<IAnnotationLayerEditControl>()
                                    .Where(c => c.PluginGuid == this.offlineGuid);
                            }

                            foreach (var control in controls)
                            {
                                // Each entry carries the layer's plugin GUID, not the control's.
                                listNewLayers.Add(new PluginLayerEditControlViewModel(selectedAnnotationLayer.PluginGuid,
                                    control.Header,
                                    control.Control,
                                    control.RequestedPositionInUi));
                            }

                            // Sorted by requested UI position. A selection that isn't an
                            // annotation layer leaves the list empty.
                            this.ListLayerControls = listNewLayers.OrderBy(lc => lc.Position).ToList();
                        }
                        else
                        {
                            this.ListLayerControls = listNewLayers;
                        }

                        // Add the status columns
                        foreach (var layerIconProvider in this.pluginContainer.GetServices<ILayerIconProvider>())
                        {
                            var statusIconControl = layerIconProvider.GetStatusIconControl(selectedAnnotationLayer);
                            if (statusIconControl != null && this.ListLayerControls.Count > 0)
                            {
                                this.ListLayerControls[0].StatusIconControl = statusIconControl;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure is shown to the user and logged instead of escaping the
                        // dispatcher callback.
                        var caption = "Failed to change layer selection.";
                        this.dialogService.ShowUnexpectedError(caption, e);
                        Log.Error($"{nameof(AnnotationViewModel)}: {caption}", e);
                    }
                });
        }

        private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raises the layer's property names on this object, so a layer DisplayName change
            // surfaces as this DisplayName.
            this.OnPropertyChanged(e.PropertyName);
        }

        public string GetCurrentLayerName()
        {
            // Null when no layer is set.
            return this.CurrentLayer?.DisplayName;
        }
    }
}

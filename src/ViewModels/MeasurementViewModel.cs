/*
 * Backs the measurement properties panel. It forwards display name, notes, fill opacity and colour
 * between bindings and the current layer when that layer is a MeasurementLayer, and returns
 * neutral defaults otherwise. The CurrentLayer setter moves a PropertyChanged subscription from
 * the old layer to the new one and builds a LayerAdapter, which the display-name check uses. Layer
 * property changes are forwarded under the same name. A selection-service notification is handled
 * later on the dispatcher, and it expands the panel when a measurement layer is current. Disposal
 * removes both subscriptions.
 */
namespace Maps.UI.ViewModels
{
    using System;
    using System.ComponentModel;
    using Rendario.Applications.Perseus.Project;
    using Maps.Plugins.Data.Layers.Adapters;
    using Maps.Common.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Services;
    using Maps.Plugins.Interfaces.Logging;
    using WpfTranslationLibrary;
    using Maps.Licensing.Interfaces;
    using ILayer = Rendario.Applications.Perseus.Project.ILayer;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public class MeasurementViewModel : ViewModelBase, ILayerDependant
    {
        private readonly ILicenseService licenseService;
        private readonly IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly ILayersManagerService layerManagerService;
        private readonly ISelectionService selectionService;
        private LayerAdapter currentLayerAdapter;
        private ILayer currentLayer;
        private bool isExpanded = true;

        public MeasurementViewModel()
        {
            this.licenseService = MapsServices.GetService<ILicenseService>();
            this.layerManagerService = MapsServices.GetService<ILayersManagerService>();
            this.dialogService = MapsServices.GetService<IDialogService>();
            this.dispatcherService = MapsServices.GetService<IDispatcherService>();
            this.selectionService = MapsServices.GetService<ISelectionService>();
            // Subscribing in the constructor means OnDispose must run to remove the handler;
            // otherwise the selection service keeps a reference to this view model.
            this.selectionService.CurrentLayerChanged += CurrentLayerChanged;

            this.PickColorCommand = new MapsCommand(_ => PickColor(), "PickColorCommand");
        }

        protected override void OnDispose(bool disposing)
        {
            // Handlers are removed only on explicit disposal. On the finalizer path the other
            // objects may already be gone.
            if (disposing)
            {
                if (this.currentLayer != null)
                {
                    this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                }

                this.selectionService.CurrentLayerChanged -= this.CurrentLayerChanged;
            }

            base.OnDispose(disposing);
        }

        #region Public Properties

        public string LayerHeader
        {
            get
            {
                return "Measurement";
            }
        }

        public bool EditEnabled
        {
            // The license is looked up on every read, so the value follows the current activation
            // state of the measurement tools option.
            get { return this.licenseService.GetLicense(LicenseOptionName.MeasureMentTools).IsActivated; }
        }

        public ILayer CurrentLayer
        {
            get
            {
                return this.currentLayer;
            }

            set
            {
                // Guarding on reference inequality stops an unchanged layer from being subscribed
                // twice. The PropertyChanged notifications below let bound views re-read every
                // layer-backed property at once.
                if (this.currentLayer != value)
                {
                    if (this.currentLayer != null)
                    {
                        this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                    }

                    this.currentLayer = value;

                    if (this.currentLayer != null)
                    {
                        // A new adapter is made for each non-null layer so that the DisplayName
                        // setter verifies names against the layer now shown.
                        this.currentLayerAdapter = new LayerAdapter(this.currentLayer);
                        this.currentLayer.PropertyChanged += this.currentLayer_PropertyChanged;
                    }

                    this.OnPropertyChanged("CurrentLayer");
                    this.OnPropertyChanged("DisplayName");
                    this.OnPropertyChanged("Color");
                    this.OnPropertyChanged("Notes");
                    this.OnPropertyChanged("FillOpacity");
                }
            }
        }

        public MeasurementLayer CurrentMeasurementLayer
        {
            get
            {
                // This is null whenever the current layer is missing or is another layer type,
                // which is why every getter below checks it.
                return this.currentLayer as MeasurementLayer;
            }
        }

        public string Header
        {
            get
            {
                return "MEASUREMENT";
            }
        }

        public bool IsExpanded
        {
            get
            {
                return this.isExpanded;
            }

            set
            {
                if (this.isExpanded != value)
                {
                    this.isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }
            }
        }

        public string DisplayName
        {
            get
            {
                if (this.CurrentMeasurementLayer != null)
                {
                    return this.CurrentMeasurementLayer.DisplayName;
                }

                // With no measurement layer, the getters return empty text, 0.0 opacity and black,
                // so bindings show a blank panel.
                return string.Empty;
            }

            set
            {
                // The new name goes to the layer manager for checking before the layer's name is
                // assigned and the change is announced.
                this.layerManagerService.VerifyLayerDisplayName(this.currentLayerAdapter, value);
                this.CurrentMeasurementLayer.DisplayName = value;
                this.OnPropertyChanged("DisplayName");
            }
        }

        public string Notes
        {
            get
            {
                if (this.CurrentMeasurementLayer != null)
                {
                    return this.CurrentMeasurementLayer.Notes;
                }

                return string.Empty;
            }

            set
            {
                // The setters write straight to the measurement layer and expect one to be
                // current.
                this.CurrentMeasurementLayer.Notes = value;
                this.OnPropertyChanged("Notes");
            }
        }

        public double FillOpacity
        {
            get
            {
                if (this.CurrentMeasurementLayer != null)
                {
                    return this.CurrentMeasurementLayer.Opacity;
                }

                return 0.0;
            }

            set
            {
                this.CurrentMeasurementLayer.Opacity = value;
                this.OnPropertyChanged("FillOpacity");
            }
        }

        public System.Drawing.Color Color
        {
            get
            {
                if (this.CurrentMeasurementLayer != null)
                {
                    return this.CurrentMeasurementLayer.Color;
                }

                return System.Drawing.Color.Black;
            }

            set
            {
                this.CurrentMeasurementLayer.Color = value;
                this.OnPropertyChanged("Color");
            }
        }

        public IMapsCommand PickColorCommand { get; }

        #endregion

        #region Public Methods

        private void PickColor()
        {
            // The System.Drawing colour is copied channel by channel into a WPF colour for the
            // prompt. For example, the black default becomes A 255, R 0, G 0, B 0.
            var result = this.dialogService.PromptForColor(System.Windows.Media.Color.FromArgb(this.Color.A, this.Color.R, this.Color.G, this.Color.B));

            // Only an OK result writes the colour back. Going through the Color setter both
            // updates the layer and raises the change notification.
            if (result.Result == MessageDialog.Result.OK)
            {
                this.Color = System.Drawing.Color.FromArgb(result.Color.A, result.Color.R, result.Color.G, result.Color.B);
            }
        }

        private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The layer's property name is passed on unchanged, so only names that match this view
            // model's properties, such as DisplayName, Notes or Color, refresh a binding.
            this.OnPropertyChanged(e.PropertyName);
        }

        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            // BeginInvoke queues the check on the dispatcher instead of running it on the thread
            // that raised the event.
            this.dispatcherService.BeginInvoke(() =>
            {
                if (CurrentMeasurementLayer != null)
                {
                    this.IsExpanded = true;
                    this.OnPropertyChanged("IsExpanded");
                }
            });
        }

        public string GetCurrentLayerName()
        {
            // This returns null when no layer is current.
            return this.CurrentLayer?.DisplayName;
        }

        #endregion

    }
}

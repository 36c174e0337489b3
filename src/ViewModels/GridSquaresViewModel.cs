/*
 * Backs a grid-squares layer editor. The CurrentLayer setter moves the PropertyChanged
 * subscription to the new layer, builds a LayerAdapter for display-name checks and raises change
 * notices for every bound property. Reads fall back to empty text, zero opacity or black when the
 * layer is not a GridSquaresLayer, and writes go straight to CurrentGrid. Selection changes from
 * the selection service only re-expand the panel, and that work is queued on the dispatcher.
 * PickColor converts the colour between System.Drawing and WPF colour types for the dialog service
 * and back.
 */
using System;
using System.Drawing;
using System.Windows.Media;

using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Logging;

using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;

using MessageDialogResult = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;
using Color = System.Drawing.Color;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using LayerAdapter = Maps.Plugins.Data.Layers.Adapters.LayerAdapter;
using System.Windows.Input;
using ISelectionService = Maps.Plugins.Interfaces.Services.ISelectionService;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Data.Layers.Adapters;

namespace Maps.UI.ViewModels
{
    public class GridSquaresViewModel : ViewModelBase, ILayerDependant
    {
        private readonly IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly ILicenseService licenseService;
        private readonly ILayersManagerService layerManagerService;
        /// <summary>
        /// A new adapter is built for each non-null layer assigned to CurrentLayer and is passed to
        /// the display-name check.
        /// </summary>
        private LayerAdapter currentLayerAdapter;
        private ILayer currentLayer;
        private bool isExpanded = true;
        public GridSquaresViewModel()
        {
            licenseService = MapsServices.GetService<ILicenseService>();
            layerManagerService = MapsServices.GetService<ILayersManagerService>();
            dialogService = MapsServices.GetService<IDialogService>();
            dispatcherService = MapsServices.GetService<IDispatcherService>();
            // The handler is attached here and detached in OnDispose; without the detach, the
            // service's event would keep this view model reachable.
            MapsServices.GetService<ISelectionService>().CurrentLayerChanged += CurrentLayerChanged;
            PickColorCommand = new MapsCommand(_ => PickColor());
            
            
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                MapsServices.GetService<ISelectionService>().CurrentLayerChanged -= CurrentLayerChanged;

                // Detaching from the layer as well stops a disposed view model from forwarding
                // that layer's notifications.
                if (currentLayer != null)
                {
                    currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                }
            }

            base.OnDispose(disposing);

        }


        public string LayerHeader
        {
            get
            {
                return "Grid Squares";
            }
        }
        public bool EditEnabled
        {
            get
            {
                // The licence is queried on every read, so bindings see its state when they ask,
                // not its state at construction.
                return licenseService.GetLicense(LicenseOptionName.FullOption).IsActivated;
            }
        }
        public ILayer CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            set
            {
                // This is a reference comparison, so assigning the same layer again raises nothing
                // and keeps the existing subscription.
                if (value != currentLayer)
                {
                    // The old layer is detached first, so only one layer at a time forwards
                    // PropertyChanged into this view model.
                    if (currentLayer != null)
                    {
                        currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                    }

                    currentLayer = value;

                    if (currentLayer != null)
                    {
                        currentLayerAdapter = new LayerAdapter(currentLayer);
                        currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                    }

                    // Every dependent property is announced because each of their getters reads
                    // through CurrentGrid, which changed with the layer.
                    OnPropertyChanged("CurrentLayer");
                    OnPropertyChanged("DisplayName");
                    OnPropertyChanged("Color");
                    OnPropertyChanged("Notes");
                    OnPropertyChanged("FillOpacity");
                }
            }
        }

        public GridSquaresLayer CurrentGrid
        {
            get
            {
                // This is null when no layer is set or the layer is another type, and the getters
                // below test for that case.
                return currentLayer as GridSquaresLayer;
            }
            
        }

        public string Header
        {
            get { return "GRID SQUARES"; }
        }

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
                
            }
        }

        public string DisplayName
        {
            get
            {
                if (CurrentGrid != null)
                {
                    return CurrentGrid.DisplayName;
                }
                return String.Empty;
            }
            set
            {
                // The check runs before the assignment, so an exception from it leaves the grid's
                // name unchanged.
                layerManagerService.VerifyLayerDisplayName(currentLayerAdapter, value);
                CurrentGrid.DisplayName = value;
                OnPropertyChanged("DisplayName");

            }
        }




        public string Notes
        {
            get
            {
                if (CurrentGrid != null)
                {
                    return CurrentGrid.Notes;
                }
                return String.Empty;
            }
            set
            {
                CurrentGrid.Notes = value;
                OnPropertyChanged("Notes");
            }
        }

        public double FillOpacity
        {
            get
            {
                if (CurrentGrid != null)
                {
                    return CurrentGrid.Opacity;
                }
                // Bindings also see zero when the selected layer is not a grid.
                return 0;
            }
            set
            {
                CurrentGrid.Opacity = value;
                OnPropertyChanged("FillOpacity");
            }
        }


        public System.Drawing.Color Color
        {
            get
            {
                if (CurrentGrid != null)
                {
                    return CurrentGrid.Color;
                }
                return System.Drawing.Color.Black;
            }
            set
            {
                CurrentGrid.Color = value;
                OnPropertyChanged("Color");

            }
        }

        public ICommand PickColorCommand { get; }

        private void PickColor()
        {
            // The current System.Drawing colour is rebuilt channel by channel, alpha included, as
            // a WPF colour for the dialog; with no grid this is opaque black.
            var results = dialogService.PromptForColor(System.Windows.Media.Color.FromArgb(Color.A, Color.R, Color.G, Color.B));

            // Any result other than OK leaves the colour untouched.
            if (results.Result == MessageDialogResult.OK)
            {
                // Assigning through the Color setter writes to the grid and raises the "Color"
                // notice.
                Color = System.Drawing.Color.FromArgb(results.Color.A, results.Color.R, results.Color.G, results.Color.B);
            }

        }


        private void currentLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Names are raised unchanged, so this only refreshes view-model properties that share
            // a name with a layer property, such as DisplayName, Notes or Color.
            OnPropertyChanged(e.PropertyName);
        }

        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            // The check runs later on the dispatcher, so it sees CurrentGrid as it is at that
            // time, not as it was when the event fired.
            dispatcherService.BeginInvoke(() =>
            {
                if (CurrentGrid != null)
                {
                    IsExpanded = true;
                    OnPropertyChanged("IsExpanded");
                }

            });
        }

        public string GetCurrentLayerName()
        {
            // Returns null when no layer is set.
            return this.CurrentLayer?.DisplayName;
        }
    }
}

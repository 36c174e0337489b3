/*
 * An abstract base for rows of visible layers in the layer control. It adds three commands: drive
 * to the layer, merge the selected layers, and open the current image pyramid layer's folder.
 * Drive-to goes through the parent LayerControlViewModel, and Refresh caches whether it is
 * possible in DriveToEnabled. Both merge checks and merge execution go through the layer merging
 * service. The merge check also publishes why merging is refused, and a failed merge is logged and
 * shown in a dialog.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public abstract class VisibleLayerViewModel : LayerViewModelBase
    {
        private readonly IVisibleLayer visibleLayer;
        private bool driveToEnabled;
        private string cannotMergeSelectedLayersReason;
        /// <summary>
        /// These service properties look the service up in MapsServices on every access and store
        /// nothing.
        /// </summary>
        private ILayerMergingService layerMergingService { get { return MapsServices.GetService<ILayerMergingService>(); } }
        private IImagePyramidManager imagePyramidManager { get { return MapsServices.GetService<IImagePyramidManager>(); } }
        private IDialogService dialogService { get { return MapsServices.GetService<IDialogService>(); } }

        protected VisibleLayerViewModel(LayerControlViewModel layerControlViewModel, IVisibleLayer layer)
            : base(layerControlViewModel, layer)
        {
            visibleLayer = layer;

            DriveToCommand = new MapsCommand(o => DriveTo(), "DriveToCommand", false);
            MergeSelectedLayersCommand = new MapsCommand(o => MergeSelectedLayers(),
                                                         CanMergeSelectedLayersCommand,
                                                         "MergeSelectedLayersCommand", false);
            ShowLayerMetadataDirCommand = new MapsCommand(o => ShowLayerMetadataDir(),
                                                          CanShowLayerMetadataDir,
                                                          "ShowLayerMetadataDirCommand", false);
        }

        /// <summary>
        /// Override this method to perform clean-up work.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            base.OnDispose(disposing);
        }

        public override void Refresh()
        {
            base.Refresh();
            // The drive-to state is recomputed only here, so DriveToEnabled is only as current as
            // the last Refresh.
            DriveToEnabled = LayerControlViewModel.CanDriveTo((IVisibleLayer)Layer);
        }

        public bool DriveToEnabled
        {
            get { return driveToEnabled; }
            set
            {
                // Raises change notification only when the value actually changes.
                if (driveToEnabled != value)
                {
                    driveToEnabled = value;
                    OnPropertyChanged("DriveToEnabled");
                }
            }
        }

        public IMapsCommand DriveToCommand { get; private set; }

        private void DriveTo()
        {
            LayerControlViewModel.DriveTo((IVisibleLayer)Layer);
        }

        public IMapsCommand MergeSelectedLayersCommand { get; private set; }

        private void MergeSelectedLayers()
        {
            try
            {
                // Acts on every selected layer, not only this row's layer.
                layerMergingService.MergeLayers(SelectionService.SelectedLayers.ToList());
            }
            catch (Exception ex)
            {
                // Any exception is caught here and never leaves the command; the user sees an
                // error dialog instead.
                const string message = "Failed to merge layers.";
                Log.Error(message, ex);
                dialogService.ShowUnexpectedError(message, ex, true);
            }
        }

        public string CannotMergeSelectedLayersReason
        {
            get { return cannotMergeSelectedLayersReason; }
            private set
            {
                cannotMergeSelectedLayersReason = value;
                OnPropertyChanged("CannotMergeSelectedLayersReason");
            }
        }

        public bool InDebugMode
        {
            get { return false; }
        }

        public IMapsCommand ShowLayerMetadataDirCommand { get; private set; }
        private void ShowLayerMetadataDir()
        {
            // The current selection is used rather than this row's layer. CanShowLayerMetadataDir
            // has already checked that it is an ImagePyramidLayer whose folder exists.
            ImagePyramidLayer imagePyramidLayer = SelectionService.CurrentLayer.GetLayerForAdapter() as ImagePyramidLayer;

            System.Diagnostics.Process.Start(imagePyramidManager.GetPyramidLocation(imagePyramidLayer));
        }

        private bool CanShowLayerMetadataDir()
        {
            ImagePyramidLayer imagePyramidLayer = SelectionService.CurrentLayer.GetLayerForAdapter() as ImagePyramidLayer;
            return imagePyramidLayer != null && Directory.Exists(imagePyramidManager.GetPyramidLocation(imagePyramidLayer));
        }

        /// <summary>
        /// This command check also raises notifications. MultipleLayersSelected has no setter, so
        /// it is announced here, and CannotMergeSelectedLayersReason is updated each time the check
        /// runs.
        /// </summary>
        private bool CanMergeSelectedLayersCommand()
        {
            OnPropertyChanged("MultipleLayersSelected");
            string reason;
            bool canMerge = layerMergingService.CanMergeLayers(SelectionService.SelectedLayers.ToList(), out reason);
            CannotMergeSelectedLayersReason = reason;
            return canMerge;
        }

        /// <summary>
        /// True for two or more selected layers. It is computed on each read, so it relies on the
        /// notification raised in CanMergeSelectedLayersCommand.
        /// </summary>
        public bool MultipleLayersSelected { get { return SelectionService.SelectedLayers.Count > 1; } }
    }
}

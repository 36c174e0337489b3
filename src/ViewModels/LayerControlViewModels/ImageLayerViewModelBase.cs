/*
 * Shared behaviour for image-type layer entries: deleting, clearing alignment and reporting
 * whether alignment is still needed. The constructor subscribes to the layer's PropertyChanged, so
 * changes to IsAligned or NeedsAlignment update the icon and the NeedsAlignment binding; OnDispose
 * removes that handler. Refresh recomputes CanDelete, but the constructor here does not call it,
 * so the flag stays false until some caller runs Refresh.
 */
using System.Windows.Input;

using Rendario.Applications.Perseus.Project;

using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using System.ComponentModel;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public abstract class ImageLayerViewModelBase : MultiChannelVisibleLayerViewModel
    {
        private bool canDelete;

        public ImageLayerBase ImageLayerBase => Layer as ImageLayerBase;

        protected ImageLayerViewModelBase(LayerControlViewModel layerControlViewModel, ImageLayerBase layer) : base(layerControlViewModel, layer)
        {
            this.ImageLayerBase.PropertyChanged += ImageLayerBase_PropertyChanged;

            // Clearing is offered only when the layer has transform history and a single layer is
            // selected; ClearAlignment empties that history.
            ClearAlignmentCommand = new MapsCommand(_ => ClearAlignment(), () => CanClearAlignment, "ClearAlignmentCommand");

            DeleteCommand = new MapsCommand(_ => Delete(), "DeleteCommand");
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing && ImageLayerBase != null)
            {
                this.ImageLayerBase.PropertyChanged -= ImageLayerBase_PropertyChanged;
            }

            base.OnDispose(disposing);
        }

        private void ImageLayerBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsAligned")
            {
                // NeedsAlignment is computed from IsAligned, so its change has to be raised here
                // by hand.
                OnPropertyChanged("NeedsAlignment");
                SetLayerIcon();
            }
            else if (e.PropertyName == "NeedsAlignment")
            {
                SetLayerIcon();
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            // The layer control must allow removal and the layer's permissions must include
            // Delete; if either is missing, the result is false.
            CanDelete = LayerControlViewModel.RemoveEnabled &&
                        ImageLayerBase.Permissions.HasFlag(LayerPermission.Delete);
        }

        private void ClearAlignment()
        {
            this.ImageLayerBase.TransformHistory.Clear();
        }

        public bool NeedsAlignment
        {
            get { return !this.ImageLayerBase.IsAligned; }
        }

        private bool CanClearAlignment => this.ImageLayerBase.TransformHistory.Count > 0 &&
                                           !this.LayerControlViewModel.IsMultiSelect;

        public bool CanDelete
        {
            get { return canDelete; }
            set
            {
                if (canDelete != value)
                {
                    canDelete = value;
                    OnPropertyChanged("CanDelete");
                }
            }
        }

        public ICommand ClearAlignmentCommand { get; }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            return alignmentType == AlignmentType.LiveViewGridSquares;
        }

        public ICommand DeleteCommand { get; }

        public void Delete()
        {
            // With several layers selected, the whole selection is removed and CanRemove is not
            // consulted; with one layer selected, removal happens only if the layer control allows
            // it for this layer.
            if (this.LayerControlViewModel.IsMultiSelect)
            {
                this.LayerControlViewModel.RemoveMultiSelectedLayers();
            }
            else if (this.LayerControlViewModel.CanRemove(this))
            {
                this.LayerControlViewModel.RemoveLayer(this);
            }
        }
    }
}

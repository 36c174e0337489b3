/*
 * Adds a save-navcam-alignment action to a large image layer entry; running it hands this layer to
 * the layer control. Refresh decides both whether the action is shown and whether it can run, and
 * the constructor calls Refresh once after the command exists.
 */
using Rendario.Applications.Perseus.Project;

using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class LargeImageLayerViewModel : ImageLayerViewModelBase
    {
        private bool saveNavCamAlignmentEnabled;
        private bool saveNavCamAlignmentIsVisible;

        public LargeImageLayer LargeImageLayer { get; private set; }

        public LargeImageLayerViewModel(LayerControlViewModel layerControlViewModel, LargeImageLayer layer) : base(layerControlViewModel, layer)
        {
            LargeImageLayer = layer;

            SaveNavCamAlignmentCommand = new MapsCommand(_ => SaveNavCamAlignment(), "SaveNavCamAlignmentCommand");
            Refresh();
        }

        public override sealed void Refresh()
        {
            base.Refresh();
            // Shown only for layers whose source is LiveViewGridSquares, and only when not running
            // as the offline viewer.
            this.SaveNavCamAlignmentIsVisible = this.LargeImageLayer.Source == LargeImageLayer.ImageSource.LiveViewGridSquares && !this.IsOfflineViewer;
            // Enabled requires visible, so a hidden action is never enabled; it also needs at
            // least one transform in history and a single selection. For example, a live-view
            // layer with two transforms is shown but disabled while two layers are selected.
            this.SaveNavCamAlignmentEnabled = this.SaveNavCamAlignmentIsVisible && this.LargeImageLayer.TransformHistory.Count > 0 && !LayerControlViewModel.IsMultiSelect;
        }

        public IMapsCommand SaveNavCamAlignmentCommand { get; }

        void SaveNavCamAlignment()
        {
            LayerControlViewModel.SaveNavCamAlignment(this.LargeImageLayer);
        }

        public bool SaveNavCamAlignmentEnabled
        {
            get { return saveNavCamAlignmentEnabled; }
            set
            {
                if (saveNavCamAlignmentEnabled != value)
                {
                    saveNavCamAlignmentEnabled = value;
                    OnPropertyChanged("SaveNavCamAlignmentEnabled");
                }
            }
        }

        public bool SaveNavCamAlignmentIsVisible
        {
            get { return saveNavCamAlignmentIsVisible; }
            set
            {
                if (saveNavCamAlignmentIsVisible != value)
                {
                    saveNavCamAlignmentIsVisible = value;
                    OnPropertyChanged("SaveNavCamAlignmentIsVisible");
                }
            }
        }
    }
}

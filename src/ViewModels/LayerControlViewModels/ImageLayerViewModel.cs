/*
 * Plain image layer entry that keeps a typed reference to its ImageLayer and runs Refresh once, so
 * the base class's delete flag starts current.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class ImageLayerViewModel : ImageLayerViewModelBase
    {
        public ImageLayer ImageLayer { get; private set; }
        
        public ImageLayerViewModel(LayerControlViewModel layerControlViewModel, ImageLayer layer) :
            base(layerControlViewModel, layer)
        {
            ImageLayer = layer;
            Refresh();
        }
    }
}

/*
 * Wraps a holder fiducial layer, keeps a typed reference to it and tracks a current layer; unlike
 * FiducialLayerViewModel, it reports every alignment type as possible.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class HolderFiducialLayerViewModel : LayerViewModelBase
    {
        ILayer currentLayer;

        public HolderFiducialLayer HolderFiducialLayer { get; private set; }

        public HolderFiducialLayerViewModel(LayerControlViewModel layerControlViewModel, HolderFiducialLayer layer) :
            base(layerControlViewModel, layer)
        {
            this.HolderFiducialLayer = layer;
        }

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            // A different value is stored and announced as a DisplayName change; no change of
            // CurrentLayer itself is raised.
            set
            {
                if (value != currentLayer)
                {
                    currentLayer = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            return true;
        }
    }
}

/*
 * Represents a holder fiducial layer in the layer control using only the base layer behaviour, and
 * reports it as never alignable: CanAlign returns false for every alignment type.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class FiducialLayerViewModel : LayerViewModelBase
    {
        public FiducialLayerViewModel(LayerControlViewModel layerControlViewModel, HolderFiducialLayer layer) :
            base(layerControlViewModel, layer)
        {

        }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            return false;
        }
    }
}

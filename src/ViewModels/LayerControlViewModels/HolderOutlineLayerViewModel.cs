/*
 * Wraps a holder outline layer, exposes its holder's display name and tracks a current layer, and
 * allows only grid-square alignment from the live view.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class HolderOutlineLayerViewModel : LayerViewModelBase
    {
        ILayer currentLayer;

        public HolderOutlineLayer HolderOutlineLayer { get; private set; }

        /// <summary>
        /// Null when either the layer or its holder is missing, through the null-conditional chain.
        /// </summary>
        public string HolderDisplayName => HolderOutlineLayer?.Holder?.DisplayName;

        public HolderOutlineLayerViewModel(LayerControlViewModel layerControlViewModel, HolderOutlineLayer layer) :
            base(layerControlViewModel, layer)
        {
            this.HolderOutlineLayer = layer;
        }

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            // A changed value raises DisplayName rather than CurrentLayer.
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
            return alignmentType == AlignmentType.LiveViewGridSquares;
        }
    }
}

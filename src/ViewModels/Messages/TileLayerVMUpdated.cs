/*
 * Message carrying the layer view model that was updated. CurrentLayer is set once by the
 * constructor and cannot be changed from outside.
 */
using Maps.UI.ViewModels.LayerControlViewModels;

namespace Maps.UI.ViewModels.Messages
{
    public class TileLayerVMUpdated
    {
        #region properties

        public LayerViewModelBase CurrentLayer { get; private set; }

        #endregion

        #region constructor

        public TileLayerVMUpdated(LayerViewModelBase layerBase)
        {
            this.CurrentLayer = layerBase;
        }

        #endregion
    }
}

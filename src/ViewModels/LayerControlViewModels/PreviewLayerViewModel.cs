/*
 * View model for a preview layer whose one action is clearing it. ClearPreviewCommand calls
 * ClearPreview, which deletes every sublayer through the layers manager service. CanClearPreview
 * offers the action only for a single selection with an activated stitching license.
 */
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using static Maps.Plugins.Data.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class PreviewLayerViewModel : LayerViewModelBase
    {
        public PreviewLayer PreviewLayer
        {
            get { return Layer as PreviewLayer; }
        }

        public PreviewLayerViewModel(LayerControlViewModel layerControlViewModel, PreviewLayer layer)
            : base(layerControlViewModel, layer)
        {
            ClearPreviewCommand = new MapsCommand(_ =>
            {
                ClearPreview();
            }, "ClearPreviewCommand", false);
        }

        public void ClearPreview()
        {
            var layersManager = MapsServices.GetService<ILayersManagerService>();

            // Create a copy of the collection since DeleteLayer will change the collection
            var layersList = PreviewLayer.Layers.ToList();
            foreach (var layer in layersList)
            {
                // Each sublayer is wrapped in an adapter, because the service deletes by adapter.
                layersManager.DeleteLayer(layer.CreateAdapter());
            }
        }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            // Never returns null: true for Stitch, false for every other alignment.
            return alignmentType == AlignmentType.Stitch;
        }

        public bool CanClearPreview
        {
            // Multi-selection is checked first, so the license is only queried for a single
            // selection.
            get { return !LayerControlViewModel.IsMultiSelect && LicenseService.GetLicense(LicenseOptionName.Stitching).IsActivated; }
        }

        public IMapsCommand ClearPreviewCommand { get; }
    }
}

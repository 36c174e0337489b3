/*
 * Enables a metadata button for the current selection when it is an image layer with metadata, and
 * opens one metadata viewer window per layer Guid. Open viewers sit in a static dictionary shared
 * by all button instances, so a second request for the same layer only asks the existing window
 * for focus. Closing a window disposes it and removes its entry.
 */
using System.Collections.Generic;
using Maps.Common.Services;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using Maps.Plugins.Data;

namespace Maps.UI.ViewModels
{
    public class ShowMetadataButtonViewModel : ViewModelBase
    {
        private ISelectionService selectionService;
        private readonly IMetadataService metadataService;

        private static readonly IDictionary<Guid, MetadataViewerWindowViewModel> metadataViewers =
            new Dictionary<Guid, MetadataViewerWindowViewModel>();

        public IMapsCommand ShowMetadataCommand { get; }

        /// <summary>
        /// The selection service is resolved on first use.
        /// </summary>
        private ISelectionService SelectionService => selectionService ?? (selectionService = MapsServices.GetService<ISelectionService>());

        public ShowMetadataButtonViewModel()
        {
            metadataService = MapsServices.GetService<IMetadataService>();
            ShowMetadataCommand = new MapsCommand(_ => ShowMetadata(), CanShowMetadata, "ShowMetadataCommand");
            // Re-evaluates CanShowMetadata whenever the selected layer changes.
            SelectionService.CurrentLayerChanged += (s, e) => ShowMetadataCommand.RaiseCanExecuteChanged();
        }

        private void ShowMetadata()
        {
            var id = SelectionService.CurrentLayer.Guid;
            if (metadataViewers.ContainsKey(id))
            {
                metadataViewers[id].RaisedFocusRequired();
                return;
            }

            var viewer = new MetadataViewerWindowViewModel(SelectionService.CurrentLayer);
            // Keyed by the layer's Guid, matching the lookup above, so the dictionary holds at
            // most one viewer per layer.
            metadataViewers.Add(SelectionService.CurrentLayer.Guid, viewer);
            viewer.Closed += MetadataViewerWindow_Closed;
            MapsServices.GetService<IDialogService>().ShowCustomDialog(viewer);
        }

        private void MetadataViewerWindow_Closed(object sender, EventArgs e)
        {
            var viewer = sender as MetadataViewerWindowViewModel;
            if (viewer != null)
            {
                viewer.Closed -= MetadataViewerWindow_Closed;
                viewer.Dispose();
                metadataViewers.Remove(viewer.LayerGuid);
            }
        }

        private bool CanShowMetadata()
        {
            // The left operand goes through the SelectionService property and resolves the field,
            // so the right operand can read selectionService directly; && skips the metadata check
            // for non-image layers.
            return (SelectionService.CurrentLayer is IImageLayer) &&
                metadataService.CheckMetadata(selectionService.CurrentLayer.Guid);
        }
    }
}

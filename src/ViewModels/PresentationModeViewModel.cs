/*
 * Holds the viewer model displayed by a full-screen presentation window; it is set at
 * construction.
 */
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.UI.ViewModels
{
    public class PresentationModeViewModel : FullscreenWindowViewModel
    {
        public ViewerControlViewModel ViewerControlViewModel { get; private set; }

        public PresentationModeViewModel(ViewerControlViewModel viewerControlViewModel)
        {
            this.ViewerControlViewModel = viewerControlViewModel;
        }
    }
}

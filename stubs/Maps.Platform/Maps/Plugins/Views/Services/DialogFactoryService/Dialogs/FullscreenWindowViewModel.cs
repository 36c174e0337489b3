// Stand-in for the plug-in framework's view model of a window that fills one screen.
using System.Windows.Forms;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    public class FullscreenWindowViewModel : WindowViewModelBase
    {
        public Screen Screen { get; set; }
    }
}

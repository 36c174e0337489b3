// Stand-in for the plug-in framework's waiting dialog: a progress dialog shown while work runs, closed by Dispose.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IWaitingDialog : IProgressDialogViewModel<IProgressContentViewModel>
    {
    }
}

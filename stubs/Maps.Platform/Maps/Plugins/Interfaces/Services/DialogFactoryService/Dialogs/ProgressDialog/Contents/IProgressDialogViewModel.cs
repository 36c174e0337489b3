// Stand-in for the plug-in framework's progress dialog: shown without waiting, cancellable through its token,
// closed (or disposed) by its owner when the work ends.
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressDialogViewModel<out T> : IDialogViewModel, IDisposable
    {
        T Content { get; }

        /// <summary>Cancelled when the user cancels the dialog.</summary>
        CancellationToken CancellationToken { get; }

        bool IsCancelVisible { get; set; }

        bool IsSendToBackgroundVisible { get; set; }

        /// <summary>False while hidden (and once closed), true after ShowDialog.</summary>
        bool IsVisible { get; }

        event EventHandler SendToBackground;

        void Hide();
    }
}

// Stand-in for the plug-in framework's progress (and waiting) dialog view model: ShowDialog shows it through
// the dialog service without waiting; Cancel cancels its token and closes it; Dispose closes it.
using System;
using System.Threading;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    public class ProgressDialogViewModel : DialogViewModel, IWaitingDialog
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool shown;

        public ProgressDialogViewModel(string title, string caption)
        {
            Title = title;
            Content = new ProgressContentViewModel(caption);
            IsCancelVisible = true;
        }

        public event EventHandler SendToBackground;

        public IProgressContentViewModel Content { get; }

        public CancellationToken CancellationToken => cancellation.Token;

        public bool IsCancelVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsSendToBackgroundVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsVisible
        {
            get => Get<bool>();
            private set => Set(value);
        }

        /// <summary>Shows the dialog (again, after Hide) and returns at once.</summary>
        public override Result ShowDialog()
        {
            if (IsClosed)
            {
                return Result;
            }
            IsVisible = true;
            if (!shown)
            {
                shown = true;
                MapsServices.GetService<IDialogService>().ShowCustomDialog(this);
            }
            return Result;
        }

        public void Hide()
        {
            IsVisible = false;
        }

        /// <summary>The user's cancel: cancels the token, then closes the dialog.</summary>
        public void Cancel()
        {
            Result = Result.Cancel;
            cancellation.Cancel();
            Close();
        }

        /// <summary>The user's send-to-background button.</summary>
        public void RequestSendToBackground()
        {
            SendToBackground?.Invoke(this, EventArgs.Empty);
        }

        public override void Close()
        {
            IsVisible = false;
            base.Close();
        }

        protected override void OnDispose(bool disposing)
        {
            Close();
            base.OnDispose(disposing);
        }
    }
}

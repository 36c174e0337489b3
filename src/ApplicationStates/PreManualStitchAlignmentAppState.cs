/*
 * When this state is entered, it shows a progress dialog and starts a registration watcher for the
 * tile layer carried by the incoming data. The watcher's progress percentages are fed into the
 * dialog. When the watcher finishes, the state asks to go back if the watcher was cancelled and to
 * go forward otherwise. Cancelling the dialog cancels the watcher through the dialog's
 * cancellation token. OnFinish closes and disposes the dialog if it is still open, then unhooks
 * and disposes the watcher and clears both fields, so every OnBegin must be matched by an OnFinish
 * before the state is entered again.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Common.Various;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.UI.ViewModels;

namespace Maps.UI.ApplicationStates
{
    internal class PreManualStitchAlignmentAppState : ApplicationState
    {
        /// <summary>
        /// The running registration watcher: created in OnBegin, then unhooked, disposed and set to
        /// null in OnFinish.
        /// </summary>
        IBackgroundProcess watcher;

        /// <summary>
        /// Looked up from the service locator on every access, not cached.
        /// </summary>
        private IDialogFactoryService dialogFactoryService => MapsServices.GetService<IDialogFactoryService>();

        public PreManualStitchAlignmentAppState(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            ILayoutService layoutService = application.ServiceContainer.GetService<ILayoutService>();
            // These are the layouts offered while this state is active: the default layout and the
            // live imaging layout.
            this.Layouts = new List<ILayout>
            {
                layoutService.DefaultLayout,
                layoutService.LiveImagingLayout
            };
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);

            // The field is set before the dialog is shown so OnFinish and the progress handler can
            // reach it.
            // It stays open until OnFinish closes and disposes it.
            IProgressDialogViewModel<IProgressContentViewModel> dialog = this.registeringTilesDialog = this.dialogFactoryService.CreateProgressDialog("Registering tiles...", "Waiting for registration to finish");
            // The dialog is shown before the watcher exists, so the callback uses ?. and does
            // nothing if a cancel arrives before the watcher is assigned.
            dialog.CancellationToken.Register(() => this.watcher?.Cancel());
            dialog.ShowDialog();

            // OnBegin expects data to be ManualStitchAlignmentData; the watcher is built for its
            // TileLayer.
            this.watcher = this.Application.StitchManager.CreateRegistrationWatcher((data as ManualStitchAlignmentData).TileLayer);
            // Handlers are attached before Run so that events raised once the watcher starts reach
            // this state.
            this.watcher.ProgressChanged += this.watcher_ProgressChanged;
            this.watcher.Finished += this.watcher_Finished;
            this.watcher.Run();
        }

        public override void OnFinish(bool isUndo)
        {
            // The dialog may already be closed, for example after the user cancelled; in that case
            // it is only dropped, not closed or disposed again.
            if (!this.registeringTilesDialog.IsClosed)
            {
                this.registeringTilesDialog.Close();
                this.registeringTilesDialog.Dispose();
            }
            this.registeringTilesDialog = null;

            // Handlers are detached before disposal so that a late event cannot reach this state
            // after the fields are cleared.
            this.watcher.ProgressChanged -= this.watcher_ProgressChanged;
            this.watcher.Finished -= this.watcher_Finished;
            this.watcher.Dispose();
            this.watcher = null;

            base.OnFinish(isUndo);
        }

        void watcher_ProgressChanged(object sender, BackgroundProcessProgressChangedEventArgs e)
        {
            // Progress reports that arrive after the dialog has closed are ignored.
            if (!this.registeringTilesDialog.IsClosed)
            {
                this.registeringTilesDialog.Content.UpdateProgress(e.ProgressPercentage);
            }
        }

        void watcher_Finished(object sender, BackgroundProcessFinishedEventArgs e)
        {
            // A cancelled registration returns to the previous state; a completed one moves on to
            // the next state.
            if (this.watcher.Cancelled)
            {
                this.RequestPrev();
            }
            else
            {
                this.RequestNext();
            }
        }
        #region MEMBERS

        // The dialog will be opened repeatedly when navigating among states so keep a datamember reference on the viewmodel so it can be closed at some point
        private IProgressDialogViewModel<IProgressContentViewModel> registeringTilesDialog = null;

        #endregion
    }
}

/*
 * Runs the manual tile-alignment step of a state sequence. On begin it switches to the dispatcher,
 * marks the main window as aligning, hooks the tile alignment view model's Finished and Cancelled
 * events and starts alignment with the layer, plane and selection held in the state data. A
 * finished alignment queues that same layer for stitching and asks the sequence to move on, while
 * a cancelled one asks it to cancel. OnFinish removes the hooks, clears the flag and drops the
 * data, so the handlers depend on Data staying set from OnBegin until OnFinish.
 */
namespace Maps.UI.ViewModels
{
    using System.Collections.Generic;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Common.Services;

    internal class ManualStitchAlignmentAppState : ApplicationState
    {
        private IDispatcherService dispatcherService;

        private ManualStitchAlignmentData Data { get; set; }

        private MainWindowViewModel mainWindowViewModel;

        public ManualStitchAlignmentAppState(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.dispatcherService = application.ServiceContainer.GetService<IDispatcherService>();
            this.mainWindowViewModel = mainWindowViewModel;

            ILayoutService layoutService = application.ServiceContainer.GetService<ILayoutService>();
            // The state offers one layout only: the manual stitch alignment layout that the layout
            // service supplies.
            Layouts =
                new List<ILayout>
                {
                    layoutService.ManualStitchAlignmentLayout
                };
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
            this.Data = data as ManualStitchAlignmentData;
            // Invoke runs the block synchronously on the dispatcher thread. The handlers are
            // attached before BeginAlignment, so a Finished or Cancelled event raised during that
            // call is still handled.
            this.dispatcherService.Invoke(() =>
            {
                this.mainWindowViewModel.AlignmentInProgress = true;
                this.mainWindowViewModel.TileAlignmentViewModel.Cancelled += TileAlignmentViewModel_Cancelled;
                this.mainWindowViewModel.TileAlignmentViewModel.Finished += TileAlignmentViewModel_Finished;

                this.mainWindowViewModel.TileAlignmentViewModel.BeginAlignment(
                    this.Data.TileLayer,
                    this.Data.PlaneIndex,
                    this.Data.Selection,
                    useAllPlanes: this.Data.UseAllPlanes);
            });
        }

        public override void OnFinish(bool isUndo)
        {
            // Detaching here stops later alignment runs from calling this state's handlers once
            // Data has been set to null.
            this.mainWindowViewModel.TileAlignmentViewModel.Cancelled -= TileAlignmentViewModel_Cancelled;
            this.mainWindowViewModel.TileAlignmentViewModel.Finished -= TileAlignmentViewModel_Finished;
            this.mainWindowViewModel.AlignmentInProgress = false;
            this.Data = null;
            base.OnFinish(isUndo);
        }

        private void TileAlignmentViewModel_Finished(object sender, System.EventArgs e)
        {
            // Stitching is queued with the same layer, plane, selection and all-planes flag that
            // were used for alignment, and this happens before the sequence is asked to advance.
            this.mainWindowViewModel.StitchViewModel.EnqueueForStitching(this.Data.TileLayer, this.Data.PlaneIndex, this.Data.Selection, useAllPlanes: this.Data.UseAllPlanes);
            RequestNext();
        }
        private void TileAlignmentViewModel_Cancelled(object sender, System.EventArgs e)
        {
            RequestCancel();
        }
    }
}

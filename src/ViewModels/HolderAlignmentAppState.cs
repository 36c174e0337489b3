/*
 * Application state for holder alignment. While active, it shows the holder alignment and live
 * imaging layouts, starts align mode on the main window's holder alignment view model, and moves
 * to the next state when that view model raises Finished.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    internal class HolderAlignmentAppState : ApplicationState
    {
        private MainWindowViewModel mainWindowViewModel;

        public HolderAlignmentAppState(IPerseusApplication application, MainWindowViewModel mainWindowViewModel) 
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = ((IServiceFactory)application.ServiceContainer).GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.HolderAlignmentLayout, layoutService.LiveImagingLayout };
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
            // Subscribing here and unsubscribing in OnFinish keeps the handler attached only while
            // this state is active, so a Finished event raised after the state ends cannot request
            // the next state again.
            mainWindowViewModel.HolderAlignmentViewModel.Finished += HolderAlignmentViewModel_Finished;
            mainWindowViewModel.HolderAlignmentViewModel.BeginAlignMode();
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.HolderAlignmentViewModel.Finished -= HolderAlignmentViewModel_Finished;
            base.OnFinish(isUndo);
        }

        private void HolderAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            RequestNext();
        }
    }
}

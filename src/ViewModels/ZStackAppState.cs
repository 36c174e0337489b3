/*
 * An application state that shows just the Z-stack viewer layout and advances to the next state
 * once the Z-stack browser raises Finished. The handler is attached in OnBegin and detached in
 * OnFinish, so it only reacts while this state is active.
 */
using System;
using System.Collections.Generic;

using Maps.Plugins.Services;

using Rendario.Applications.Perseus.Interfaces;

namespace Maps.UI.ViewModels
{
    class ZStackAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;
        public ZStackAppState(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<Maps.Plugins.Interfaces.Services.ILayoutService>();
            // The list holds a single layout taken from the layout service.
            this.Layouts = new List<Maps.Plugins.Interfaces.Services.ILayout>() { layoutService.ZStackViewerLayout };

        }

        public override void OnBegin(Maps.Plugins.Interfaces.Services.IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
            this.mainWindowViewModel.ZStackBrowserViewModel.Finished += ZStackBrowserViewModel_Finished;
        }

        public override void OnFinish(bool isUndo)
        {
            this.mainWindowViewModel.ZStackBrowserViewModel.Finished -= ZStackBrowserViewModel_Finished;
            base.OnFinish(isUndo);
        }

        private void ZStackBrowserViewModel_Finished(object sender, EventArgs e)
        {
            this.RequestNext();
        }
    }
}

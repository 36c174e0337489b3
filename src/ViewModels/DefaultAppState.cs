/*
 * Defines an application state that offers two layouts from the application's layout service, the
 * default layout and the live-imaging layout. Its begin and finish callbacks only pass through to
 * the base state.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Common.Services;

namespace Maps.UI.ViewModels
{
    class DefaultAppState : ApplicationState
    {
        #region Constructors
        public DefaultAppState(IPerseusApplication application, MainWindowViewModel mainWindowViewModel) : base(application) 
        {
            // The layout service comes from the application's own service container, not from the
            // static service lookup used by the view models.
            ILayoutService service = application.ServiceContainer.GetService<ILayoutService>();
            // The default layout is listed first and the live-imaging layout second.
            Layouts = new List<ILayout>()
            {
                service.DefaultLayout,
                service.LiveImagingLayout
            };
        }
        #endregion
        #region ApplicationState Methods
        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
        }
        public override void OnFinish(bool isUndo)
        {
            base.OnFinish(isUndo);
        }
        #endregion
    }
}

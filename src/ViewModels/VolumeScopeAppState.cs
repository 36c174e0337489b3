/*
 * Defines an application state whose layouts are the layout service's default layout and its
 * volume scope layout, looked up from the application's service container at construction. Its
 * begin and finish overrides only pass their arguments on to the base state.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.UI.Substates;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.Properties;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    public class VolumeScopeAppState : ApplicationState
    {
        public VolumeScopeAppState(IPerseusApplication application) : base(application)
        {
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            // If GetService returns null for ILayoutService, this line throws during construction,
            // because the result is used without a check.
            Layouts = new List<ILayout> {layoutService.DefaultLayout, layoutService.VolumeScopeLayout};
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
        }

        public override void OnFinish(bool isUndo)
        {
            base.OnFinish(isUndo);
        }
    }
}

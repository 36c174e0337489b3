/*
 * Exposes a start command whose execution raises WantsToStart carrying the command parameter,
 * while subclasses enable or disable that command through SetCanStart.
 */
using System;
using System.Collections.Generic;


using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    class ApplicationStateSequence : IApplicationStateSequence
    {
        private bool CanRequestStartExecute = true;
        public ApplicationStateSequence()
        {
            // A parameter that isn't IApplicationData is passed on as null.
            RequestStart = new MapsCommand(param => OnRequestStart(param as IApplicationData), _ => CanRequestStartExecute, "RequestStart", false);
        }

        public IMapsCommand RequestStart { get; }
        public IList<IApplicationState> States { get; protected set; }

        protected virtual void OnRequestStart(IApplicationData appData)
        {
            WantsToStart?.Invoke(this, new ApplicationDataEventArgs(appData));
        }

        protected virtual void SetCanStart(Boolean canStart)
        {
            CanRequestStartExecute = canStart;
            // The flag is set first so that listeners re-querying CanExecute see the new value.
            RequestStart.RaiseCanExecuteChanged();
        }

        public event EventHandler<ApplicationDataEventArgs> WantsToStart;

    }
}

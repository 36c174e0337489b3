using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// An ordered list of application states that asks to be started through WantsToStart.
    /// </summary>
    public interface IApplicationStateSequence
    {
        IMapsCommand RequestStart { get; }

        IList<IApplicationState> States { get; }

        event EventHandler<ApplicationDataEventArgs> WantsToStart;
    }
}

// Stand-in for the plug-in framework's suspension of viewer drawing while many changes are made.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerSuspendService
    {
        /// <summary>Suspends drawing until the result is disposed; holds nest.</summary>
        IDisposable SuspendDrawing(string reason);
    }
}

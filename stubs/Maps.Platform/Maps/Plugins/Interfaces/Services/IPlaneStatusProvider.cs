// Stand-in for the plug-in framework's provider of the state of the shown z-stack plane.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IPlaneStatusProvider
    {
        event EventHandler StatusUpdated;

        PlaneStatus GetPlaneStatus();
    }
}

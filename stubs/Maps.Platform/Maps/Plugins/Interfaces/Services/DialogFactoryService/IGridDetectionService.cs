// Stand-in for the plug-in framework's grid squares detection service interface.
using System;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IGridDetectionService
    {
        /// <summary>Whether the plug-in of that Guid has grid detection.</summary>
        bool IsActive(Guid pluginGuid);

        /// <summary>Drops the detection state of the layer group, reporting progress (0 to 1) with the given state.</summary>
        void ClearSquaresDetected(Guid layerGroupGuid, Action<double, object> progressChanged, object userState);
    }
}

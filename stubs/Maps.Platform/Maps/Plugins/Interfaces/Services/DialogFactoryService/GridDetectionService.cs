// Stand-in for the plug-in framework's grid squares detection service: keeps which layers a detection runs on.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public class GridDetectionService : IGridDetectionService
    {
        private readonly HashSet<Guid> activeLayers = new HashSet<Guid>();

        public bool IsActive(Guid layerGuid)
        {
            lock (activeLayers)
            {
                return activeLayers.Contains(layerGuid);
            }
        }

        /// <summary>Called by the detection job when it starts (true) and ends (false) on a layer.</summary>
        public void SetActive(Guid layerGuid, bool isActive)
        {
            lock (activeLayers)
            {
                if (isActive)
                {
                    activeLayers.Add(layerGuid);
                }
                else
                {
                    activeLayers.Remove(layerGuid);
                }
            }
        }

        public void ClearSquaresDetected(Guid layerGroupGuid, Action<double, object> progressChanged, object userState)
        {
            SetActive(layerGroupGuid, false);
            progressChanged?.Invoke(1.0, userState);
        }
    }
}

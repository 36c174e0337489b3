// Stand-in for the plug-in framework's grid squares detection service: keeps which layers a detection runs on and
// clears the grid squares layers found in a layer.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public class GridDetectionService : IGridDetectionService
    {
        private readonly HashSet<Guid> activeLayers = new HashSet<Guid>();
        private readonly Func<Guid, ILayer> findLayer;

        /// <param name="findLayer">Finds a layer of the current project by Guid.</param>
        public GridDetectionService(Func<Guid, ILayer> findLayer)
        {
            this.findLayer = findLayer;
        }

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
            if (findLayer(layerGroupGuid) is ILayerGroup group)
            {
                foreach (GridSquaresLayer squares in group.Layers.OfType<GridSquaresLayer>().ToList())
                {
                    MapsServices.GetService<IDispatcherService>().Invoke(() => group.Layers.Remove(squares));
                }
            }
            progressChanged?.Invoke(1.0, userState);
        }
    }
}

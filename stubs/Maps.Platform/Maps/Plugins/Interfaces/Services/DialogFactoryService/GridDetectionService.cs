// Stand-in for the plug-in framework's grid squares detection service: tells which plug-ins have grid detection (the
// simulated microscope's has) and clears the grid squares layers found in a layer.
using System;
using System.Linq;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public class GridDetectionService : IGridDetectionService
    {
        private readonly Func<Guid, ILayer> findLayer;
        private readonly Func<Guid, bool> hasGridDetection;

        /// <param name="findLayer">Finds a layer of the current project by Guid.</param>
        /// <param name="hasGridDetection">Whether the plug-in of that Guid has grid detection.</param>
        public GridDetectionService(Func<Guid, ILayer> findLayer, Func<Guid, bool> hasGridDetection)
        {
            this.findLayer = findLayer;
            this.hasGridDetection = hasGridDetection;
        }

        public bool IsActive(Guid pluginGuid)
        {
            return hasGridDetection(pluginGuid);
        }

        public void ClearSquaresDetected(Guid layerGroupGuid, Action<double, object> progressChanged, object userState)
        {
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

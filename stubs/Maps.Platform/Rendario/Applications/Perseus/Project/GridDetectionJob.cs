// Stand-in for the application core's grid square detection job of a tile layer's channel: finds no squares in the
// simulator's blank tiles and gives the layer its (empty) grid squares layer, which marks the grid as detected.
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Project
{
    public class GridDetectionJob : JobBase
    {
        public GridDetectionJob(TileLayer tileLayer, int channelIndex)
            : base("Grid squares detection", tileLayer)
        {
            TileLayer = tileLayer;
            ChannelIndex = channelIndex;
        }

        public TileLayer TileLayer { get; }

        public int ChannelIndex { get; }

        public override void Run(JobContext context)
        {
            RunSteps(context, 1, i => "Detecting grid squares in channel " + (ChannelIndex + 1));
            MapsServices.GetService<IDispatcherService>().Invoke(() =>
            {
                if (!TileLayer.HasDetectedGrid)
                {
                    var squares = new GridSquaresLayer { DisplayName = "Grid squares", StagePosition = TileLayer.StagePosition, LayerRotation = TileLayer.LayerRotation, PluginGuid = TileLayer.PluginGuid };
                    TileLayer.Layers.Add(squares);
                }
            });
        }
    }
}

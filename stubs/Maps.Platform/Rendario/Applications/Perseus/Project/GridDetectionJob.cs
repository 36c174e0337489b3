// Stand-in for the application core's grid square detection job of a tile layer's channel: reports its step and finishes.
using Maps.Common.PerseusBase;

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
        }
    }
}

// Stand-in for the application core's deep focus job of a tile layer: goes through the layer's planes and finishes.
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Project
{
    public class DeepFocusJob : JobBase, IAcquisitionJob
    {
        public DeepFocusJob(TileLayer tileLayer)
            : base("Deep focus", tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }

        public override void Run(JobContext context)
        {
            RunSteps(context, 1, i => "Focusing");
        }
    }
}

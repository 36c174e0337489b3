// Stand-in for the application core's deep focus job of a tile layer: steps through and finishes without a new image.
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

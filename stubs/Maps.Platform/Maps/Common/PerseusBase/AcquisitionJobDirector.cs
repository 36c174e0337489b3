// Stand-in for the application core's acquisition job director: the job director with preemption and marking a layer done.
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class AcquisitionJobDirector : JobDirector, IAcquisitionJobDirector
    {
        /// <summary>Ends the layer's acquisition where it stands: its waiting jobs leave the queue, its tiles not acquired are no longer queued.</summary>
        public void MarkAsDone(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            TileLayer layer = Maps.Plugins.Data.Adapters.GetTileLayerForAdapter(tileLayer);
            foreach (IJob job in JobsUsing(layer))
            {
                if (job.JobState == JobState.Idle)
                {
                    DequeueJob(job);
                }
            }
            foreach (TileData tile in layer.Tiles)
            {
                if (!tile.Acquired)
                {
                    tile.Queued = false;
                }
            }
        }
    }
}

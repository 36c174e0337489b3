// Stand-in for the application core's acquisition job director: the job director with preemption and marking a layer done.
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class AcquisitionJobDirector : JobDirector, IAcquisitionJobDirector
    {
        public void MarkAsDone(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            foreach (IJob job in JobsUsing(Maps.Plugins.Data.Adapters.GetTileLayerForAdapter(tileLayer)))
            {
                if (job.JobState == JobState.Idle)
                {
                    DequeueJob(job);
                }
            }
        }
    }
}

// Stand-in for the application core's acquisition job director: the job director with preemption and marking a layer done.
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class AcquisitionJobDirector : JobDirector, IAcquisitionJobDirector
    {
        public void MarkAsDone(TileLayer tileLayer)
        {
            foreach (IJob job in JobsUsing(tileLayer))
            {
                if (job.JobState == JobState.Idle)
                {
                    DequeueJob(job);
                }
            }
        }
    }
}

// Stand-in for the application core's event data naming a job.
using System;

namespace Maps.Common.PerseusBase
{
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }
}

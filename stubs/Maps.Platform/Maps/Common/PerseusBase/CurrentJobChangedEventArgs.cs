// Stand-in for the application core's event data of a director's new current job (null when it stopped running).
using System;

namespace Maps.Common.PerseusBase
{
    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }
}

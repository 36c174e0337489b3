// Stand-in for the application core's notice that a histogram calculation has new results.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class HistogramChangeEventArgs : EventArgs
    {
        public HistogramChangeEventArgs(HistogramChangeReason reason)
        {
            Reason = reason;
        }

        public HistogramChangeReason Reason { get; }
    }
}

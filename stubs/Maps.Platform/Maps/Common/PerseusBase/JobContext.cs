// Stand-in for the application core's running context of a job: stop request, progress and activity reports.
using System;
using System.Threading;

namespace Maps.Common.PerseusBase
{
    public class JobContext
    {
        private readonly Action<double, string> report;

        public JobContext(CancellationToken stopToken, Action<double, string> report)
        {
            StopToken = stopToken;
            this.report = report;
        }

        public CancellationToken StopToken { get; }

        /// <summary>Progress runs from 0 to 1.</summary>
        public void Report(double progress, string activity)
        {
            report(progress, activity);
        }
    }
}

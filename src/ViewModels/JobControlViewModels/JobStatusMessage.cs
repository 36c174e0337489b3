/*
 * A plain result holder for the chosen job, its message and its level, all of which may be null.
 */
using Maps.Common.PerseusBase;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    public class JobStatusMessage
    {
        public IJob Job
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public JobStatusLevel? Level
        {
            get; set;
        }
    }
}

// Stand-in for the application core's names of job director states, as values of JobState.
namespace Maps.Common.PerseusBase
{
    public static class JobDirectorState
    {
        /// <summary>A director that runs nothing and stops nothing.</summary>
        public const JobState Stopped = JobState.Idle;
    }
}

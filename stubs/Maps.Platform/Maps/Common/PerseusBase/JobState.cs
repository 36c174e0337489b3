// Stand-in for the application core's state of a job or a job director.
namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// The code names the waiting state Idle, Queued or Paused and the running state Running,
    /// InProgress or RUNNING; here each group is one value.
    /// </summary>
    public enum JobState
    {
        Idle,
        Queued = Idle,
        Paused = Idle,
        Running,
        InProgress = Running,
        RUNNING = Running,
        Stopping,
        Completed,
        Failed,
        Postponed,
    }
}

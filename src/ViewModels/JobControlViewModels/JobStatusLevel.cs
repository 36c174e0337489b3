namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// The enum for the Job status level for status indication
    /// </summary>
    public enum JobStatusLevel
    {
        /// <summary>
        /// Error status, which meant that the job failed to complete
        /// </summary>
        Error = 0,

        /// <summary>
        /// Warning status, which meant that the job had issues but it still completed successfully
        /// </summary>
        Warning = 1
    }
}

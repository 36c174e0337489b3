namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Result from the dialog asking about number of alignment points
    /// </summary>
    public enum AlignmentQuestionResult
    {
        /// <summary>
        /// Cancel is the default value, so an unset result counts as cancelled.
        /// </summary>
        Cancel,
        ThreePoint,
        TwoPoint
    }
}

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Selects how mouse and modifier keys act in the viewer.
    /// </summary>
    public enum AlignmentMode
    {
        /// <summary>
        /// No arrow
        /// </summary>
        None,

        /// <summary>
        /// Turn off alignment mode and turn on local selection
        /// Shift key acts like left mouse button and control key acts like toggle alignment
        /// </summary>
        Local,

        /// <summary>
        /// Turn off alignment mode and turn on global selection
        /// Shift key acts like left mouse button and control key acts like toggle alignment
        /// </summary>
        Global,

        /// <summary>
        /// Align mode - Turn on Image Alignment mode for choosing alignment.
        /// This should be the only place that this value is selected, 
        /// since it will override the user's chosen behavior
        /// </summary>
        Align,

        /// <summary>
        /// Holder mode - A subset of Manual for adjusting the movement of holders
        /// </summary>
        Holder,
    }
}

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// The sequence that switches the main window into the Z-stack browser.
    /// </summary>
    public interface IZStackSequence : IApplicationStateSequence
    {
    }
}

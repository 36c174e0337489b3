namespace Maps.UI.ViewModels.Utility
{
    /// <summary>
    /// Helper class that wraps alignment-specific algorithms in the main window view model
    /// </summary>
    public class Alignment
    {
    }
}

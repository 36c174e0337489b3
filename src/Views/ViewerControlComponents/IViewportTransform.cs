namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Conversions between view, stage and layer coordinates of a viewer.
    /// </summary>
    public interface IViewportTransform
    {
    }
}

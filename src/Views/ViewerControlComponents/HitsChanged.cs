namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Use this to fire off the event when this is changed
    /// </summary>
    public delegate void HitsChanged();
}

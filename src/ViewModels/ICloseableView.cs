namespace Maps.UI.ViewModels
{
    /// <summary>
    /// A view that a view model can close when its work is done.
    /// </summary>
    public interface ICloseableView
    {
        void CloseView();
    }
}

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// This delegate is used when the tile set acquisition is finished.
    /// </summary>
    public delegate void AcquireFinishedDelegate();
}

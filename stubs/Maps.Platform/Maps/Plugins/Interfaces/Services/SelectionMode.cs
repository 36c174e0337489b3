// Stand-in for the plug-in framework's modes of picking things in the viewer.
namespace Maps.Plugins.Interfaces.Services
{
    public enum SelectionMode
    {
        None,
        NoSelection,
        Point,
        Region,
        Moving,
        SelectedTile,
        MultiTile,
        AllTilesSelected,
        MultiTileSelection,
        ViewingTileSelection,
        MultipleWithOperation,
        SingleWithAutofunction
    }
}

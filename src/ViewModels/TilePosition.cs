/*
 * Names a tile position: center, one of four sides, or None.
 */
namespace Maps.UI.ViewModels
{
    public enum TilePosition
    {
        None,

        Center,

        Top,

        Bottom,

        Left,

        Right,
    }
}

// Stand-in for the stitcher's position of a neighbouring tile relative to a tile.
namespace Rendario.Stitching.Types
{
    public enum AdjacentPosition
    {
        Invalid,
        Self,
        Left,
        Top,
        Right,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }
}

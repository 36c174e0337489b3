// Stand-in for the application core's mouse functions of tile selection; the values are the tile selector's selection functions (single, multi, range, single toggle, multi toggle, range toggle).
namespace Rendario.Applications.Perseus.Project
{
    public enum TileSelectMouseFunctions
    {
        Single = 0,
        Multi = 1,
        AddTileToSelectLeftEdgeByRightClick = 2,
        TileSelectByLeftClick = 3,
        TileSelectByRightClick = 4,
        AddTileToSelectRightEdgeByRightClick = 5,
        TileSelectByDoubleClick = 6
    }
}

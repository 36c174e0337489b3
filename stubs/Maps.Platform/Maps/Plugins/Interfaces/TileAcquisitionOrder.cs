// Stand-in for the plug-in framework's order in which the tiles of a tile set are acquired.
namespace Maps.Plugins.Interfaces
{
    public enum TileAcquisitionOrder
    {
        RowByRow,
        Serpentine,
        ColumnByColumn,
        ColumnSerpentine
    }
}

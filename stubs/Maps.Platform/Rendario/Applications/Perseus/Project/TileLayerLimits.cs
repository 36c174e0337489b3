// Stand-in for the application core's limits on the size of a tile set.
namespace Rendario.Applications.Perseus.Project
{
    public class TileLayerLimits : ITileLayerLimits
    {
        public TileLayerLimits(uint columnsMax, uint rowsMax, uint tilesMax)
        {
            ColumnsMax = columnsMax;
            RowsMax = rowsMax;
            TilesMax = tilesMax;
        }

        public uint ColumnsMax { get; }

        public uint RowsMax { get; }

        public uint TilesMax { get; }
    }
}

// Stand-in for the application core's limits on the size of a tile set.
namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerLimits
    {
        uint ColumnsMax { get; }

        uint RowsMax { get; }

        uint TilesMax { get; }
    }
}

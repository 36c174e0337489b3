// Stand-in for the application core's settings of the main window.
using System.Windows;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IUserInterfaceSettings
    {
        Point LastWindowPosition { get; set; }

        bool UseTransparencyCenterTile { get; set; }

        bool UseTransparencyNeighborTiles { get; set; }

        /// <summary>The colour of the selected centre tile, as text.</summary>
        string CenterTileSelectedColor { get; set; }

        /// <summary>The colour of the selected neighbour tiles, as text.</summary>
        string NeighborTilesSelectedColor { get; set; }
    }
}

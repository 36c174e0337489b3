// Stand-in for the plug-in framework's control that a plug-in adds to the Z-stack browser for a tile layer.
namespace Maps.Plugins.Interfaces.Controls
{
    public interface IZStackTileLayerControl
    {
        string Header { get; }

        object Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(ITileLayer tileLayer);
    }
}

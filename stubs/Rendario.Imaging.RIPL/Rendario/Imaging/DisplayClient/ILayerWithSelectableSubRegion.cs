// Stand-in for the display client's layer that has a region of its own the user can select, as a polygon in viewer pixels.
namespace Rendario.Imaging.DisplayClient
{
    public interface ILayerWithSelectableSubRegion
    {
        System.Drawing.PointF[] SubRegionPolygon { get; set; }
    }
}

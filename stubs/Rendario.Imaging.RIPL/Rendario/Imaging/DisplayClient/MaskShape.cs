// Stand-in for the display client's mask shapes of a tile set.
namespace Rendario.Imaging.DisplayClient
{
    public enum MaskShape
    {
        Rectangle,
        Ellipse,
        Grid
    }
}

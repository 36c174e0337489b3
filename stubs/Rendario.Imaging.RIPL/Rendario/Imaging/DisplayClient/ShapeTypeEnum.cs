// Stand-in for the display client's shape types of a holder's sample area.
namespace Rendario.Imaging.DisplayClient
{
    public enum ShapeTypeEnum
    {
        Rectangle,
        Circle,
        Ellipse
    }
}

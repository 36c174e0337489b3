// Stand-in for the application core's edge names of a rectangle, as the display client's edge modes.
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.Project
{
    public static class RectEdge
    {
        public const EdgeMode None = EdgeMode.None;
    }
}

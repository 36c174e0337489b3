// Stand-in for the application core's holder helpers. Finding a fiducial in its target image is image analysis
// that the stand-in does not do: the fiducial is found where it is expected, at offset zero.
using System.Windows;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Project
{
    public static class HolderUtils
    {
        public static Point? FindFiducialLocation(FiducialInfo fiducial)
        {
            return new Point(0, 0);
        }
    }
}

// Stand-in for the application core's holder helpers. Finding a fiducial in its target image is image analysis
// that the stand-in does not do: a fiducial with a target image and a reference image to look for is found where it
// was expected, in the middle of its target image (0.5, 0.5); without either it is not found.
using System.Windows;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Project
{
    public static class HolderUtils
    {
        public static Point? FindFiducialLocation(FiducialInfo fiducial)
        {
            return fiducial.TargetImage != null && fiducial.GetReferenceImage() != null ? new Point(0.5, 0.5) : (Point?)null;
        }
    }
}

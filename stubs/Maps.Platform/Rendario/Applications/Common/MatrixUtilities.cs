// Stand-in for the application core's matrix helpers: rotation and scale of a WPF matrix.
using System;
using Rendario.Types;

namespace Rendario.Applications.Common
{
    public static class MatrixUtilities
    {
        /// <summary>The rotation of the matrix's x axis.</summary>
        public static Angle GetAngle(this System.Windows.Media.Matrix matrix)
        {
            return new Angle(Math.Atan2(matrix.M12, matrix.M11));
        }

        /// <summary>The length the matrix gives a unit along x.</summary>
        public static double GetScale(this System.Windows.Media.Matrix matrix)
        {
            return Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
        }
    }
}

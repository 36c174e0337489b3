// Stand-in for the plug-in framework's matrix helpers.
namespace Maps.Common.Various
{
    public static class MatrixExtensions
    {
        /// <summary>A copy of the matrix (WPF matrices are values, so the copy is the value itself).</summary>
        public static System.Windows.Media.Matrix Clone(this System.Windows.Media.Matrix matrix)
        {
            return matrix;
        }

        /// <summary>How much the matrix stretches the x axis.</summary>
        public static double GetXScaleComponent(this System.Windows.Media.Matrix matrix)
        {
            return System.Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
        }

        /// <summary>How much the matrix stretches the y axis.</summary>
        public static double GetYScaleComponent(this System.Windows.Media.Matrix matrix)
        {
            return System.Math.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22);
        }
    }
}

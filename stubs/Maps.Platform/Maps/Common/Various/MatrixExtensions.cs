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
    }
}

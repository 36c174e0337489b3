// Stand-in for the application core's conversions between the WPF and the GDI+ points and matrices.
using System.Drawing;

namespace Rendario.Types
{
    public static class GraphicsConversions
    {
        public static PointF ToPointF(this System.Windows.Point point)
        {
            return new PointF((float)point.X, (float)point.Y);
        }

        public static System.Windows.Point ToWindowsPoint(this PointF point)
        {
            return new System.Windows.Point(point.X, point.Y);
        }

        public static System.Windows.Media.Matrix ToMediaMatrix(this System.Drawing.Drawing2D.Matrix matrix)
        {
            float[] m = matrix.Elements;
            return new System.Windows.Media.Matrix(m[0], m[1], m[2], m[3], m[4], m[5]);
        }

        public static System.Drawing.Drawing2D.Matrix ToDrawing2dMatrix(this System.Windows.Media.Matrix matrix)
        {
            return new System.Drawing.Drawing2D.Matrix((float)matrix.M11, (float)matrix.M12, (float)matrix.M21, (float)matrix.M22, (float)matrix.OffsetX, (float)matrix.OffsetY);
        }
    }
}

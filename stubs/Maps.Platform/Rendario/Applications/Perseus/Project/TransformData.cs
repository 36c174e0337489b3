// Stand-in for the application core's entry of a layer's transform history: a matrix, its description and the point pairs it came from;
// an update is told to its layer.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    public class TransformData
    {
        public TransformData(Matrix transform, string description)
            : this(transform, description, null)
        {
        }

        public TransformData(Matrix transform, string description, IList<PointMapping> points)
        {
            Transform = transform;
            Description = description;
            Points = points;
        }

        public Matrix Transform { get; private set; }

        public string Description { get; }

        /// <summary>The point pairs of an alignment, null for other transforms.</summary>
        public IList<PointMapping> Points { get; private set; }

        public event EventHandler Changed;

        public void Update(Matrix transform, IList<PointMapping> points)
        {
            Transform = transform;
            Points = points;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateTransform(Matrix transform)
        {
            Transform = transform;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The matrix that moves each reference point onto its microscope point: a shift for one pair, a shift with
        /// rotation and uniform scale for two, an affine map through the first three for more.
        /// </summary>
        public static Matrix CreateMatrix(IList<PointMapping> points)
        {
            Point s0 = points[0].ReferenceD;
            Point t0 = points[0].MicroscopeD;
            if (points.Count == 1)
            {
                return new Matrix(1, 0, 0, 1, t0.X - s0.X, t0.Y - s0.Y);
            }
            Point s1 = points[1].ReferenceD;
            Point t1 = points[1].MicroscopeD;
            if (points.Count == 2)
            {
                // As complex numbers: t = a * s + b, with a = (t1 - t0) / (s1 - s0).
                double dsx = s1.X - s0.X;
                double dsy = s1.Y - s0.Y;
                double dtx = t1.X - t0.X;
                double dty = t1.Y - t0.Y;
                double norm = dsx * dsx + dsy * dsy;
                double ar = (dtx * dsx + dty * dsy) / norm;
                double ai = (dty * dsx - dtx * dsy) / norm;
                return new Matrix(ar, ai, -ai, ar, t0.X - (ar * s0.X - ai * s0.Y), t0.Y - (ai * s0.X + ar * s0.Y));
            }
            Point s2 = points[2].ReferenceD;
            Point t2 = points[2].MicroscopeD;
            double det = s0.X * (s1.Y - s2.Y) - s0.Y * (s1.X - s2.X) + (s1.X * s2.Y - s2.X * s1.Y);
            Vector x = Solve(s0, s1, s2, t0.X, t1.X, t2.X, det, out double offsetX);
            Vector y = Solve(s0, s1, s2, t0.Y, t1.Y, t2.Y, det, out double offsetY);
            return new Matrix(x.X, y.X, x.Y, y.Y, offsetX, offsetY);
        }

        // Solves v_i = a * s_i.X + b * s_i.Y + c for (a, b) and c by Cramer's rule.
        private static Vector Solve(Point s0, Point s1, Point s2, double v0, double v1, double v2, double det, out double c)
        {
            double a = (v0 * (s1.Y - s2.Y) - s0.Y * (v1 - v2) + (v1 * s2.Y - v2 * s1.Y)) / det;
            double b = (s0.X * (v1 - v2) - v0 * (s1.X - s2.X) + (s1.X * v2 - s2.X * v1)) / det;
            c = (s0.X * (s1.Y * v2 - s2.Y * v1) - s0.Y * (s1.X * v2 - s2.X * v1) + v0 * (s1.X * s2.Y - s2.X * s1.Y)) / det;
            return new Vector(a, b);
        }
    }
}

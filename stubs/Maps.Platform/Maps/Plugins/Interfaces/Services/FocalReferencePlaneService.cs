// Stand-in for the plug-in framework's global focal reference plane: the plane through three stage points with
// their focus, giving the focus at any stage position, until cleared.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class FocalReferencePlaneService : IFocalReferencePlaneService
    {
        // focus = a * x + b * y + c, in meters
        private double a;
        private double b;
        private double c;

        public bool IsReferencePlaneSet { get; private set; }

        public event EventHandler IsReferencePlaneSetChanged;

        public void SetReferencePlane(Tuple<Position, Length> first, Tuple<Position, Length> second, Tuple<Position, Length> third)
        {
            double x1 = first.Item1.X.Value.Meters, y1 = first.Item1.Y.Value.Meters, z1 = first.Item2.Meters;
            double x2 = second.Item1.X.Value.Meters, y2 = second.Item1.Y.Value.Meters, z2 = second.Item2.Meters;
            double x3 = third.Item1.X.Value.Meters, y3 = third.Item1.Y.Value.Meters, z3 = third.Item2.Meters;
            double determinant = (x2 - x1) * (y3 - y1) - (x3 - x1) * (y2 - y1);
            if (determinant == 0)
            {
                throw new ArgumentException("The three points lie on one line.");
            }
            a = ((z2 - z1) * (y3 - y1) - (z3 - z1) * (y2 - y1)) / determinant;
            b = ((x2 - x1) * (z3 - z1) - (x3 - x1) * (z2 - z1)) / determinant;
            c = z1 - a * x1 - b * y1;
            SetIsReferencePlaneSet(true);
        }

        public void ClearReferencePlane()
        {
            SetIsReferencePlaneSet(false);
        }

        /// <summary>The focus of the plane at the stage position.</summary>
        public Length GetFocusAt(Length x, Length y)
        {
            if (!IsReferencePlaneSet)
            {
                throw new InvalidOperationException("No reference plane is set.");
            }
            return Length.FromMeters(a * x.Meters + b * y.Meters + c);
        }

        private void SetIsReferencePlaneSet(bool value)
        {
            bool changed = IsReferencePlaneSet != value;
            IsReferencePlaneSet = value;
            if (changed)
            {
                IsReferencePlaneSetChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

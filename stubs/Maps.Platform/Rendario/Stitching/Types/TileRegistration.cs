// Stand-in for the stitcher's registration of two neighbouring tiles: the offset of one to the other, its score, method and validity.
using System.Drawing;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Stitching.Types
{
    public class TileRegistration
    {
        private readonly Values values;
        private readonly bool inverted;

        public TileRegistration(PointF relativePosition, double score, TileRegistrationMethod registrationMethod)
            : this(new Values { RelativePosition = relativePosition, Score = score, RegistrationMethod = registrationMethod, IsValid = true }, false)
        {
        }

        private TileRegistration(Values values, bool inverted)
        {
            this.values = values;
            this.inverted = inverted;
        }

        /// <summary>The same registration seen from the other tile: its offset is negated, and changes reach the original.</summary>
        public TileRegistration Inverse => new TileRegistration(values, !inverted);

        public PointF RelativePosition
        {
            get => inverted ? new PointF(-values.RelativePosition.X, -values.RelativePosition.Y) : values.RelativePosition;
            set => values.RelativePosition = inverted ? new PointF(-value.X, -value.Y) : value;
        }

        public double Score
        {
            get => values.Score;
            set => values.Score = value;
        }

        public TileRegistrationMethod RegistrationMethod
        {
            get => values.RegistrationMethod;
            set => values.RegistrationMethod = value;
        }

        public bool IsValid
        {
            get => values.IsValid;
            set => values.IsValid = value;
        }

        private class Values
        {
            public PointF RelativePosition;
            public double Score;
            public TileRegistrationMethod RegistrationMethod;
            public bool IsValid;
        }
    }
}

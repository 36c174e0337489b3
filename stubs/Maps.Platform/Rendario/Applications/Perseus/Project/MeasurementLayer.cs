// Stand-in for the application core's measurement layer: a ruler, line or angle through points on the stage.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Common.Types;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Keeps the points in a Measurement that is rebuilt on every assignment, so setting
    /// MeasurementPoints or moving them by a transform raises one property change. When at least
    /// one point is given, the constructor sets the stage position to the first point.
    /// </summary>
    public class MeasurementLayer : VisibleLayerBase, IFontFormatLayer, ICloneableLayer
    {
        private Color color = Color.Yellow;
        private string notes = string.Empty;
        private FontFormat fontFormat;

        public MeasurementLayer(MeasurementType measurementType, IList<PointLength> points)
        {
            MeasurementType = measurementType;
            Measurement = new Measurement(new List<PointLength>(points));
            if (points.Count > 0)
            {
                StagePosition = new Rendario.Applications.SAL.Position(points[0].X.ToQuantity(), points[0].Y.ToQuantity(), null, new Rendario.Common.Quantities.Angle(0), null);
            }
        }

        public MeasurementType MeasurementType { get; }

        public Measurement Measurement { get; private set; }

        /// <summary>The measured points on the stage.</summary>
        public IList<PointLength> MeasurementPoints
        {
            get => Measurement.PointList;
            set
            {
                Measurement = new Measurement(value);
                OnPropertyChanged();
            }
        }

        public Color Color
        {
            get => color;
            set => Set(ref color, value);
        }

        public string Notes
        {
            get => notes;
            set => Set(ref notes, value ?? string.Empty);
        }

        public FontFormat FontFormat
        {
            get => fontFormat;
            set => Set(ref fontFormat, value);
        }

        /// <summary>Moves every measured point by the transform (points in meters).</summary>
        public void TransformMeasurementPoints(System.Windows.Media.Transform transform)
        {
            MeasurementPoints = MeasurementPoints
                .Select(point => transform.Transform(new System.Windows.Point(point.X.Meters, point.Y.Meters)))
                .Select(point => new PointLength(point.X, point.Y, LinearUnit.Meters))
                .ToList();
        }

        /// <summary>The box around the measured points.</summary>
        public override FovRectangle GetVisibleBounds()
        {
            double left = MeasurementPoints.Min(point => point.X.Meters);
            double right = MeasurementPoints.Max(point => point.X.Meters);
            double bottom = MeasurementPoints.Min(point => point.Y.Meters);
            double top = MeasurementPoints.Max(point => point.Y.Meters);
            var center = new PointLength((left + right) / 2, (bottom + top) / 2, LinearUnit.Meters);
            return FovRectangleFactory.Create(center, new SizeLength(right - left, top - bottom, LinearUnit.Meters));
        }

        public override IDragLayer Copy()
        {
            var copy = new MeasurementLayer(MeasurementType, MeasurementPoints) { Color = Color, Notes = Notes, FontFormat = FontFormat };
            CopyTo(copy);
            return copy;
        }
    }
}

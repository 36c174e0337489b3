// Stand-in for the application core's annotation: a site (a point) or an area (a rectangle or ellipse) with a name,
// notes, color and font.
using System.Drawing;
using System.Windows;
using Maps.Common.Types;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Length = Rendario.Types.Length;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.Project
{
    public class AnnotationLayer : VectorGraphicsLayer, IAnnotationLayer, IFontFormatLayer, IRotatableLayer, ICloneableLayer
    {
        private SizeLength size = new SizeLength(Length.Zero, Length.Zero);
        private bool isArea;
        private bool isEllipse;
        private Color color = Color.Yellow;
        private double fillOpacity;
        private string notes = string.Empty;
        private bool displayNotesInCenter;
        private bool showCenterCrosshairs;
        private FontFormat fontFormat;

        public SizeLength Size
        {
            get => size;
            set
            {
                if (Set(ref size, value))
                {
                    OnPropertyChanged(nameof(TotalHfw));
                    OnPropertyChanged(nameof(TotalVfw));
                }
            }
        }

        /// <summary>An area has a size; a site is a point.</summary>
        public bool IsArea
        {
            get => isArea;
            set => Set(ref isArea, value);
        }

        public bool IsEllipse
        {
            get => isEllipse;
            set => Set(ref isEllipse, value);
        }

        public Color Color
        {
            get => color;
            set => Set(ref color, value);
        }

        public double FillOpacity
        {
            get => fillOpacity;
            set => Set(ref fillOpacity, value);
        }

        public string Notes
        {
            get => notes;
            set => Set(ref notes, value ?? string.Empty);
        }

        public bool DisplayNotesInCenter
        {
            get => displayNotesInCenter;
            set => Set(ref displayNotesInCenter, value);
        }

        public bool ShowCenterCrosshairs
        {
            get => showCenterCrosshairs;
            set => Set(ref showCenterCrosshairs, value);
        }

        public FontFormat FontFormat
        {
            get => fontFormat;
            set => Set(ref fontFormat, value);
        }

        public AnnotationLayerMicroscopeData MicroscopeData { get; set; }

        public override Length TotalHfw => Size?.Width ?? Length.Zero;

        public override Length TotalVfw => Size?.Height ?? Length.Zero;

        public override bool CanResize => IsArea;

        public bool CanRotate => IsArea;

        public Point LollipopCenter { get; set; }

        public int LollipopRadius { get; set; }

        /// <summary>Takes over the size and position of a resized copy.</summary>
        public override void Resize(IDragLayer resizedLayer, bool left, bool top, bool raiseResized, PerseusProject project)
        {
            base.Resize(resizedLayer, left, top, raiseResized, project);
            Size = ((AnnotationLayer)resizedLayer).Size;
        }

        public override IDragLayer Copy()
        {
            var copy = new AnnotationLayer
            {
                Size = new SizeLength(Size.Width, Size.Height),
                IsArea = IsArea,
                IsEllipse = IsEllipse,
                Color = Color,
                FillOpacity = FillOpacity,
                Notes = Notes,
                DisplayNotesInCenter = DisplayNotesInCenter,
                ShowCenterCrosshairs = ShowCenterCrosshairs,
                FontFormat = FontFormat,
                MicroscopeData = MicroscopeData
            };
            CopyVectorGraphicsTo(copy);
            return copy;
        }
    }
}

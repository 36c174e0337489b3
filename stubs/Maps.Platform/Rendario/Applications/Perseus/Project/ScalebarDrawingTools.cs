// Stand-in for the application core's brushes and pens of the scale bar.
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    public class ScalebarDrawingTools
    {
        public Brush ScaleBarBorderBrush { get; } = new SolidBrush(Color.FromArgb(160, Color.Black));

        public Brush ScaleBarBrush { get; } = Brushes.White;

        public Brush ScaleBarTextBrush { get; } = Brushes.White;
    }
}

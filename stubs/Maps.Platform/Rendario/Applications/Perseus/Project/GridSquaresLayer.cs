// Stand-in for the application core's layer of grid squares found on a sample grid, with a color and notes.
using System.Drawing;
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.Project
{
    public class GridSquaresLayer : VisibleLayerBase
    {
        private Color color = Color.LightGreen;
        private string notes = string.Empty;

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

        public override bool CanMove => false;

        public override IDragLayer Copy()
        {
            var copy = new GridSquaresLayer { Color = Color, Notes = Notes };
            CopyTo(copy);
            return copy;
        }
    }
}

// Stand-in for the application core's layer of a large image taken by a navigation camera or built from live grid squares.
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.Project
{
    public class LargeImageLayer : ImageLayerBase
    {
        public enum ImageSource
        {
            Navcam,
            LiveViewGridSquares
        }

        public ImageSource Source { get; set; }

        public override IDragLayer Copy()
        {
            var copy = new LargeImageLayer { Source = Source };
            CopyImageTo(copy);
            return copy;
        }
    }
}

// Stand-in for the application core's area selected in the viewer, with the image size it would give.
using System.Drawing;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;

namespace Rendario.Applications.Perseus.Project
{
    public class AreaSelectionDetails
    {
        public AreaSelectionDetails(ViewerDragData dragData, Size imageSize)
        {
            DragData = dragData;
            ImageSize = imageSize;
        }

        public ViewerDragData DragData { get; }

        public Size ImageSize { get; }
    }
}

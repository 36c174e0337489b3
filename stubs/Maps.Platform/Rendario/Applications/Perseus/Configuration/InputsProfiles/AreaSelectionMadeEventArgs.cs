// Stand-in for the application core's event arguments of an area selected in the viewer.
using System;
using System.Drawing;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public class AreaSelectionMadeEventArgs : EventArgs
    {
        public AreaSelectionMadeEventArgs(ViewerDragData dragData, Rectangle clientSelectionRectangle, System.Windows.Point location, SizeLength size)
        {
            DragData = dragData;
            ClientSelectionRectangle = clientSelectionRectangle;
            Location = location;
            Size = size;
        }

        public ViewerDragData DragData { get; }

        /// <summary>The selection in client pixels.</summary>
        public Rectangle ClientSelectionRectangle { get; }

        /// <summary>The centre in stage meters.</summary>
        public System.Windows.Point Location { get; }

        public SizeLength Size { get; }
    }
}

// Stand-in for the plug-in framework's net change of a layer dragged in the viewer.
using System;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerDraggedEventArgs : EventArgs
    {
        public LayerDraggedEventArgs(Length deltaX, Length deltaY, Angle deltaRotation, Length deltaWidth, Length deltaHeight)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
            DeltaRotation = deltaRotation;
            DeltaWidth = deltaWidth;
            DeltaHeight = deltaHeight;
        }

        public Length DeltaX { get; }

        public Length DeltaY { get; }

        public Angle DeltaRotation { get; }

        public Length DeltaWidth { get; }

        public Length DeltaHeight { get; }
    }
}

// Stand-in for the plug-in framework's net change of a layer dragged in the viewer.
using System;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerDraggedEventArgs : EventArgs
    {
        public LayerDraggedEventArgs(LengthValue deltaX, LengthValue deltaY, AngleValue deltaRotation, LengthValue deltaWidth, LengthValue deltaHeight)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
            DeltaRotation = deltaRotation;
            DeltaWidth = deltaWidth;
            DeltaHeight = deltaHeight;
        }

        public LengthValue DeltaX { get; }

        public LengthValue DeltaY { get; }

        public AngleValue DeltaRotation { get; }

        public LengthValue DeltaWidth { get; }

        public LengthValue DeltaHeight { get; }
    }
}

// Stand-in for the display client's event arguments of one drag step: the deltas of position, rotation and size; a handler that applies them itself marks them handled.
using System;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Imaging.DisplayClient
{
    public class LayerDraggingEventArgs : EventArgs
    {
        public LayerDraggingEventArgs(LengthValue xDelta, LengthValue yDelta, AngleValue rDelta, LengthValue wDelta, LengthValue hDelta)
        {
            XDelta = xDelta;
            YDelta = yDelta;
            RDelta = rDelta;
            WDelta = wDelta;
            HDelta = hDelta;
        }

        public LengthValue XDelta { get; }

        public LengthValue YDelta { get; }

        public AngleValue RDelta { get; }

        public LengthValue WDelta { get; }

        public LengthValue HDelta { get; }

        public bool Handled { get; private set; }

        public void SetHandled()
        {
            Handled = true;
        }
    }
}

// Stand-in for the application core's request to turn the view to a layer's rotation.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class RotateToEventArgs : EventArgs
    {
        public RotateToEventArgs(IVisibleLayer layer)
        {
            Layer = layer;
        }

        public IVisibleLayer Layer { get; }
    }
}

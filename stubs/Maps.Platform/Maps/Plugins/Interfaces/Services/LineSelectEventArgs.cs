// Stand-in for the plug-in framework's line drawn in the viewer: its stage points and the viewer rotation.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class LineSelectEventArgs : EventArgs
    {
        public LineSelectEventArgs(List<Position> points, Angle viewerRotation)
        {
            Points = points;
            ViewerRotation = viewerRotation;
        }

        public List<Position> Points { get; }

        public Angle ViewerRotation { get; }
    }
}

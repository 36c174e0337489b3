// Stand-in for the display client's event arguments of a stage position picked in the viewer.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Imaging.DisplayClient
{
    public class ViewerStagePositionEventArgs : EventArgs
    {
        public ViewerStagePositionEventArgs(Position stagePosition, Angle viewerRotation)
        {
            StagePosition = stagePosition;
            ViewerRotation = viewerRotation;
        }

        public Position StagePosition { get; }

        public Angle ViewerRotation { get; }
    }
}

// Stand-in for the application core's event arguments of a new stage position.
using System;

namespace Rendario.Common.Quantities
{
    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Rendario.Applications.Perseus.Base.Types.Position newPosition)
        {
            NewPosition = newPosition;
        }

        public Rendario.Applications.Perseus.Base.Types.Position NewPosition { get; }
    }
}

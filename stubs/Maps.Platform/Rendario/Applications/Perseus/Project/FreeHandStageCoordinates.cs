// Stand-in for the application core's free-hand line drawn in the viewer, as stage positions.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class FreeHandStageCoordinates
    {
        public FreeHandStageCoordinates(IList<Position> positions)
        {
            Positions = positions;
        }

        public IList<Position> Positions { get; }
    }
}

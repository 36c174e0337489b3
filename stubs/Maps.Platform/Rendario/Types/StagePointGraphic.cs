// Stand-in for the application core's cursor graphic of stage points: a polygon of offsets in stage meters around the cursor.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Types
{
    public class StagePointGraphic : ICurscorGraphics
    {
        public StagePointGraphic(IEnumerable<Position> offsetPolygon, bool useViewerRotation)
        {
            OffsetPolygon = new List<Position>(offsetPolygon);
            UseViewerRotation = useViewerRotation;
        }

        public IEnumerable<Position> OffsetPolygon { get; }

        public bool UseViewerRotation { get; }
    }
}

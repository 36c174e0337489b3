// Stand-in for the application core's graphic drawn at the mouse cursor: a polygon of offsets in stage meters from the cursor position.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface ICurscorGraphics
    {
        IEnumerable<Position> OffsetPolygon { get; }

        /// <summary>True if the graphic turns with the viewer, false if it keeps its orientation on screen.</summary>
        bool UseViewerRotation { get; }
    }
}

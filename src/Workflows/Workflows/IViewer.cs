/*
 * A viewer that centers on given layers and their alignment points.
 */
using System.Collections.Generic;

namespace Maps.UI.Workflows.Workflows
{
    public interface IViewer
    {
        void CenterOnLayersAndAlignmentPoints(IList<Rendario.Applications.Perseus.Project.ILayer> layers);
    }
}

// Stand-in for the application core's point alignment step of the alignment workflows.
using System.Collections.Generic;
using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
    public interface ICoarseAlignmentStep
    {
        void BeginAlignment(IList<ILayer> targetLayers, int numPoints, IList<PointMapping> points, bool setStatus, bool applyingTransformation = true, bool isGlobalAlignment = false, IList<ILayer> layersToAlignTo = null);

        void EndAlignment(bool cancelled);

        void ReturnFromFine(IList<ILayer> layers, bool cancelled = false, bool applyingTransformation = true);

        Point GetOnePointShift();
    }
}

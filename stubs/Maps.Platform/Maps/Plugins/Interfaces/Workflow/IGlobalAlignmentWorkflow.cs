// Stand-in for the plug-in framework's global alignment workflow.
using System.Collections.Generic;
using System.Windows;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IGlobalAlignmentWorkflow : IWorkflow
    {
        void StartWorkflow(List<KeyValuePair<Point, Point>> points, int numPoints);
    }
}

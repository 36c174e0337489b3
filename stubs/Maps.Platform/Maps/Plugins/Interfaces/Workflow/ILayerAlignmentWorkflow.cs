// Stand-in for the plug-in framework's layer alignment workflow: started on a set of layers, drags them in the viewer.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface ILayerAlignmentWorkflow : IWorkflow
    {
        void StartWorkflow(IList<Guid> guids, bool justFineAlignment, List<KeyValuePair<Point, Point>> points, int numPoints);

        bool CanDragLayer(Guid layerGuid);

        void DragAlignLayers(Point moveVector);
    }
}

using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Align layer event args class. This class holds the layer instance to be aligned
    /// along with the following parameters:
    /// --  The number of points selected.
    /// --  The point mapping list.
    /// </summary>
    public class AlignLayerEventArgs : EventArgs
    {
        public IVisibleLayer VisibleLayer { get; private set; }
        public int NumAlignmentPoints { get; private set; }
        public IList<PointMapping> Points { get; private set; }

        /// <summary>
        /// The count is taken from points.Count, so points must not be null.
        /// </summary>
        public AlignLayerEventArgs(IVisibleLayer layer, IList<PointMapping> points)
        {
            Points = points;
            NumAlignmentPoints = points.Count;
            VisibleLayer = layer;
        }

        /// <summary>
        /// Points stays null, and handlers must handle that.
        /// </summary>
        public AlignLayerEventArgs(IVisibleLayer layer, int numPoints)
        {
            VisibleLayer = layer;
            NumAlignmentPoints = numPoints;
        }

        /// <summary>
        /// The explicit numPoints may differ from points.Count, and the explicit value is the one
        /// kept.
        /// </summary>
        public AlignLayerEventArgs(IVisibleLayer layer, IList<PointMapping> points, int numPoints)
        {
            Points = points;
            NumAlignmentPoints = numPoints;
            VisibleLayer = layer;
        }
    }
}

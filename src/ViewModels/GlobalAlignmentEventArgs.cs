/*
 * Carries the layers and alignment points for a global alignment request, plus whether the
 * project's align status should be set. Constructors take either a point list, a count alone, or
 * both, and every property is read-only after construction.
 */
using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    public class GlobalAlignmentEventArgs : EventArgs
    {
        public IList<ILayer> Layers { get; private set; }
        public int NumAlignmentPoints { get; private set; }
        public IList<PointMapping> Points { get; private set; }
        public bool SetProjectAlignStatus { get; private set; }

        public GlobalAlignmentEventArgs(IList<ILayer> layers, IList<PointMapping> points, bool setProjectAlignStatus=true)
        {
            Points = points;
            // The count comes from the list itself, so a null points argument throws here.
            NumAlignmentPoints = points.Count;
            Layers = layers;
            SetProjectAlignStatus = setProjectAlignStatus;
        }

        public GlobalAlignmentEventArgs(IList<ILayer> layers, int numPoints, bool setProjectAlignStatus=true)
        {
            Layers = layers;
            NumAlignmentPoints = numPoints;
            SetProjectAlignStatus = setProjectAlignStatus;
        }

        public GlobalAlignmentEventArgs(IList<ILayer> layers, IList<PointMapping> points, int numPoints, bool setProjectAlignStatus=true)
        {
            Points = points;
            NumAlignmentPoints = numPoints;
            Layers = layers;
            SetProjectAlignStatus = setProjectAlignStatus;
        }

        /// <summary>
        /// Resolves to the layers-only overload, which chains to the count overload, so Layers and
        /// Points are null, NumAlignmentPoints is 2 and SetProjectAlignStatus is true.
        /// </summary>
        public GlobalAlignmentEventArgs()
            : this(null)
        {
        }

        public GlobalAlignmentEventArgs(IList<ILayer> layers, bool setProjectAlignStatus = true)
            : this(layers, 2, setProjectAlignStatus)
        {
        }
    }
}

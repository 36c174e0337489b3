/*
 * Carries the result of an alignment: the affected layers, the point mappings used, how many
 * alignment points there were and whether the project's alignment status should be set. The
 * single-layer constructor wraps the layer in a new one-item list and leaves the status flag
 * false. The list constructor keeps the given list as passed. Only Layers can be replaced after
 * construction.
 */
using System.Collections.Generic;

using Rendario.Applications.Perseus.Project;

using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    public class AlignmentData : IApplicationData
    {
        private IList<ILayer> layers;
        private readonly IList<PointMapping> pointMappings;
        private readonly int numAlignmentPoints;
        private readonly bool setProjectAlignStatus;

        public AlignmentData(IVisibleLayer layer, IList<PointMapping> points, int numAlignmentPoints)
        {
            layers = new List<ILayer>() { layer };
            pointMappings = points;
            this.numAlignmentPoints = numAlignmentPoints;
            setProjectAlignStatus = false;
        }

        public AlignmentData(IList<ILayer> layers, IList<PointMapping> points, int numAlignmentPoints,
                             bool setProjectAlignStatus)
        {
            this.layers = layers;
            pointMappings = points;
            this.numAlignmentPoints = numAlignmentPoints;
            this.setProjectAlignStatus = setProjectAlignStatus;
        }

        /// <summary>
        /// Returns the first layer as IVisibleLayer, or null when the list is null or empty or when
        /// the first layer is not visible.
        /// </summary>
        public IVisibleLayer VisibleLayer
        {
            get
            {
                if (layers == null || layers.Count == 0)
                {
                    return null;
                }
                return layers[0] as IVisibleLayer;
            }
        }

        public IList<ILayer> Layers
        {
            get { return layers; }
            set { layers = value; }
        }

        /// <summary>
        /// Given by the caller and not derived from PointMappings, so the two can differ.
        /// </summary>
        public int NumAlignmentPoints
        {
            get
            {
                return numAlignmentPoints;
            }
        }

        public IList<PointMapping> PointMappings
        {
            get
            {
                return pointMappings;
            }
        }

        public bool SetProjectAlignStatus
        {
            get
            {
                return this.setProjectAlignStatus;
            }
        }
    }
}

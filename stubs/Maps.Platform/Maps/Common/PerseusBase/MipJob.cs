// Stand-in for the application core's projection job of a tile layer's planes: goes through the planes and finishes.
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public class MipJob : JobBase
    {
        public MipJob(TileLayer sourceTileLayer, string mipLayerName, IList<int> planes, bool inverseProjection, ProjectionTechnique projectionTechnique)
            : base("Projection '" + mipLayerName + "'", sourceTileLayer)
        {
            SourceTileLayer = sourceTileLayer;
            MipLayerName = mipLayerName;
            Planes = planes.ToList();
            InverseProjection = inverseProjection;
            ProjectionTechnique = projectionTechnique;
        }

        public TileLayer SourceTileLayer { get; }

        public string MipLayerName { get; }

        public IList<int> Planes { get; }

        public bool InverseProjection { get; }

        public ProjectionTechnique ProjectionTechnique { get; }

        public override void Run(JobContext context)
        {
            RunSteps(context, Planes.Count, i => "Projecting plane " + (Planes[i] + 1));
        }
    }
}

// Stand-in for the application core's projection job of an image pyramid's planes: goes through the planes and finishes.
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Project
{
    public class MipJobPyramid : JobBase
    {
        public MipJobPyramid(ImagePyramidLayer sourceLayer, string mipLayerName, IList<int> planes, bool inverseProjection, ProjectionTechnique projectionTechnique)
            : base("Projection '" + mipLayerName + "'", sourceLayer)
        {
            SourceLayer = sourceLayer;
            MipLayerName = mipLayerName;
            Planes = planes.ToList();
            InverseProjection = inverseProjection;
            ProjectionTechnique = projectionTechnique;
        }

        public ImagePyramidLayer SourceLayer { get; }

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

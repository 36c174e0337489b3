// Stand-in for the application core's projection job of a tile layer's planes: the brightest (inverse: darkest) of the planes' composed
// tiles (reference channel, last time frame) per pixel, saved in the project and added as an image layer.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces;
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
            string projectFolder = MapsServices.GetService<IProjectService>().CurrentProject.FileSystemLocation;
            Bitmap projection = null;
            RunSteps(context, Planes.Count, i => "Projecting plane " + (Planes[i] + 1), i =>
            {
                using (Bitmap plane = TileComposer.Compose(SourceTileLayer, projectFolder, SourceTileLayer.ReferenceChannelIndex, Planes[i], SourceTileLayer.TimeFrames - 1))
                {
                    projection = projection ?? new Bitmap(plane.Width, plane.Height);
                    for (int y = 0; y < plane.Height; y++)
                    {
                        for (int x = 0; x < plane.Width; x++)
                        {
                            Color a = projection.GetPixel(x, y);
                            Color b = plane.GetPixel(x, y);
                            if (i == 0 || (b.GetBrightness() > a.GetBrightness()) != InverseProjection)
                            {
                                projection.SetPixel(x, y, b);
                            }
                        }
                    }
                }
            });
            string file = Path.Combine(projectFolder, SourceTileLayer.ProjectFileSystemPath, MipLayerName + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (projection)
            {
                projection.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            TileComposer.AddImageLayer(SourceTileLayer, projectFolder, file, MipLayerName);
        }
    }
}

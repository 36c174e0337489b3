// Stand-in for the application core's projection job of a tile layer's planes: the brightest (inverse: darkest) or the
// average, as the technique asks, of the planes' composed tiles (reference channel, last time frame) per pixel, saved
// in the project and added as an image layer.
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
            int[] sums = null;
            RunSteps(context, Planes.Count, i => "Projecting plane " + (Planes[i] + 1), i =>
            {
                using (Bitmap plane = TileComposer.Compose(SourceTileLayer, projectFolder, SourceTileLayer.ReferenceChannelIndex, Planes[i], SourceTileLayer.TimeFrames - 1))
                {
                    projection = projection ?? new Bitmap(plane.Width, plane.Height);
                    sums = sums ?? new int[plane.Width * plane.Height * 3];
                    AddPlane(projection, sums, plane, i, Planes.Count, InverseProjection, ProjectionTechnique);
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

        /// <summary>
        /// Adds plane index of count to the projection: keeps the brightest (inverse: darkest) pixel, or for the
        /// average sums the pixels' components and sets their mean at the last plane.
        /// </summary>
        internal static void AddPlane(Bitmap projection, int[] sums, Bitmap plane, int index, int count, bool inverse, ProjectionTechnique technique)
        {
            for (int y = 0; y < projection.Height; y++)
            {
                for (int x = 0; x < projection.Width; x++)
                {
                    Color b = plane.GetPixel(x, y);
                    if (technique == ProjectionTechnique.AverageIntensityProjection)
                    {
                        int at = (y * projection.Width + x) * 3;
                        sums[at] += b.R;
                        sums[at + 1] += b.G;
                        sums[at + 2] += b.B;
                        if (index == count - 1)
                        {
                            projection.SetPixel(x, y, Color.FromArgb(sums[at] / count, sums[at + 1] / count, sums[at + 2] / count));
                        }
                    }
                    else if (index == 0 || (b.GetBrightness() > projection.GetPixel(x, y).GetBrightness()) != inverse)
                    {
                        projection.SetPixel(x, y, b);
                    }
                }
            }
        }
    }
}

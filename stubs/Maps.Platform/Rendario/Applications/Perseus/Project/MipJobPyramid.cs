// Stand-in for the application core's projection job of an image pyramid's planes: projects the asked planes as the
// technique asks (see MipJob) into an image saved in the project and added as an image layer. The stand-in pyramid
// keeps one image, which each plane reads (at most 2048 pixels wide).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Run scales the image to at most 2048 pixels wide (4096 by 3000 gives 2048 by 1500) and
    /// paints it once for each asked plane. Each painted plane goes to MipJob.AddPlane with a
    /// shared sum buffer holding three values per pixel. Run then saves the result as a PNG and
    /// adds it as a layer.
    /// </summary>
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
            PerseusProject project = MapsServices.GetService<IProjectService>().CurrentProject;
            ImagePyramid pyramid = MapsServices.GetService<IImagePyramidManager>().Get(SourceLayer.Guid);
            double scale = Math.Min(1, 2048.0 / pyramid.ImageSize.Width);
            Size size = new Size(Math.Max(1, (int)(pyramid.ImageSize.Width * scale)), Math.Max(1, (int)(pyramid.ImageSize.Height * scale)));
            Bitmap projection = new Bitmap(size.Width, size.Height);
            int[] sums = new int[size.Width * size.Height * 3];
            RunSteps(context, Planes.Count, i => "Projecting plane " + (Planes[i] + 1), i =>
            {
                using (Bitmap plane = new Bitmap(size.Width, size.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(plane))
                    {
                        pyramid.Paint(new Rectangle(Point.Empty, pyramid.ImageSize), new[] { new PointF(0, 0), new PointF(size.Width, 0), new PointF(0, size.Height) }, graphics, null, true, false);
                    }
                    MipJob.AddPlane(projection, sums, plane, i, Planes.Count, InverseProjection, ProjectionTechnique);
                }
            });
            string file = Path.Combine(project.FileSystemLocation, SourceLayer.ProjectFileSystemPath, MipLayerName + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (projection)
            {
                projection.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            TileComposer.AddImageLayer(SourceLayer, project.FileSystemLocation, file, MipLayerName);
        }
    }
}

// Stand-in for the plug-in framework's image data service: an image layer's file (its image file, or its pyramid's
// folder) in the open project, and its pyramid drawn into a TIFF file (the stand-in writes every format as TIFF).
using System;
using System.Drawing;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class ImageDataService : IImageDataService
    {
        private readonly IProjectService projectService;
        private readonly PerseusImagePyramidManager pyramids;

        public ImageDataService(IProjectService projectService, PerseusImagePyramidManager pyramids)
        {
            this.projectService = projectService;
            this.pyramids = pyramids;
        }

        public string GetImagePath(Guid layerGuid)
        {
            PerseusProject project = projectService.CurrentProject;
            ILayer layer = project?.FindLayer(layerGuid);
            if (layer is ImageLayer imageLayer)
            {
                return imageLayer.GetFullImagePath(project.FileSystemLocation);
            }
            return layer == null ? null : PerseusImagePyramidManager.GetPyramidLocation(project, layer, -1);
        }

        public void DrawPyramidToFile(Guid layerGuid, string filePath, Rectangle? region, ImageFormat format)
        {
            ImagePyramid pyramid = pyramids.Get(layerGuid) ?? throw new InvalidOperationException($"Layer {layerGuid} has no image pyramid");
            Rectangle source = region ?? new Rectangle(Point.Empty, pyramid.ImageSize);
            using (Bitmap image = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    pyramid.Paint(source, new[] { new PointF(0, 0), new PointF(source.Width, 0), new PointF(0, source.Height) }, graphics, null, true, true);
                }
                image.Save(filePath, System.Drawing.Imaging.ImageFormat.Tiff);
            }
        }
    }
}

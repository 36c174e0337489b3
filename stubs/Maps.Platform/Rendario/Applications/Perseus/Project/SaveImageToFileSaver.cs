// Stand-in for the application core's saver of an image pyramid layer to an image file: paints the pyramid at the wanted size strip by strip, adds the scale bar if asked and saves the file in the format its extension names.
using System;
using System.Drawing;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.Project
{
    public class SaveImageToFileSaver : BackgroundProcess
    {
        /// <summary>The strip height painted at a time; images no larger than this either way are saved without a progress dialog.</summary>
        public readonly int baseTileSize = 1024;

        private readonly Guid pyramidLayerGuid;
        private readonly string filename;
        private readonly Size imageSize;
        private readonly bool addScaleBar;
        private readonly double metersPerPixel;

        public SaveImageToFileSaver(Guid pyramidLayerGuid, string filename, Size imageSize, bool addScaleBar, double metersPerPixel)
            : base(true)
        {
            this.pyramidLayerGuid = pyramidLayerGuid;
            this.filename = filename;
            this.imageSize = imageSize;
            this.addScaleBar = addScaleBar;
            this.metersPerPixel = metersPerPixel;
        }

        /// <summary>The layer's whole pyramid painted at the given size; blank when the layer has no pyramid.</summary>
        public Image GetPyramidImage(Guid layerGuid, Size size)
        {
            return Paint(layerGuid, size, null);
        }

        protected override void RunInternal()
        {
            using (Image image = Paint(pyramidLayerGuid, imageSize, OnProgressChanged))
            {
                if (Cancelled)
                {
                    return;
                }
                if (addScaleBar)
                {
                    var properties = ScalebarHelper.CalculateScalebarProperties(image.Size, metersPerPixel, true);
                    ScalebarHelper.DrawScalebar(image, properties, properties.GetScalebarBRRectangleInImage(image.Size).Location);
                }
                image.Save(filename);
                OnProgressChanged(100);
            }
        }

        private Image Paint(Guid layerGuid, Size size, Action<double> progress)
        {
            Bitmap image = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            ImagePyramid pyramid = MapsServices.GetService<IImagePyramidManager>()?.Get(layerGuid);
            if (pyramid == null)
            {
                return image;
            }
            double scaleX = (double)pyramid.ImageSize.Width / size.Width;
            double scaleY = (double)pyramid.ImageSize.Height / size.Height;
            using (Graphics graphics = Graphics.FromImage(image))
            {
                for (int top = 0; top < size.Height && !Cancelled; top += baseTileSize)
                {
                    int height = Math.Min(baseTileSize, size.Height - top);
                    Rectangle source = Rectangle.Round(new RectangleF(0, (float)(top * scaleY), pyramid.ImageSize.Width, (float)(height * scaleY)));
                    PointF[] destination = { new PointF(0, top), new PointF(size.Width, top), new PointF(0, top + height) };
                    pyramid.Paint(source, destination, graphics, null, true, true);
                    progress?.Invoke(99.0 * (top + height) / size.Height);
                }
            }
            return image;
        }
    }
}

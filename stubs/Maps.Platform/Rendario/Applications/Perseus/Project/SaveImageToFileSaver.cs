// Stand-in for the application core's saver of an image pyramid layer to an image file: paints the pyramid at the wanted size strip by strip, adds the scale bar if asked and saves the file (a tiled TIFF for .tif) on the caller's thread; the image it hands out saves in the format the file name says.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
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
            : base(false)
        {
            this.pyramidLayerGuid = pyramidLayerGuid;
            this.filename = filename;
            this.imageSize = imageSize;
            this.addScaleBar = addScaleBar;
            this.metersPerPixel = metersPerPixel;
        }

        /// <summary>
        /// The layer's whole pyramid painted at the given size (blank when the layer has no pyramid), in the format of
        /// the saver's file name, so that saving it under that name writes that format.
        /// </summary>
        public Image GetPyramidImage(Guid layerGuid, Size size)
        {
            using (Image image = Paint(layerGuid, size, null))
            {
                var stream = new MemoryStream();
                image.Save(stream, FormatOf(filename));
                return Image.FromStream(stream);
            }
        }

        /// <summary>Saves the image in the format its file name says: a TIFF (tiled if asked) of 8-bit RGB, else what GDI+ writes for the extension.</summary>
        public static void Save(Image image, string filename, bool tiled)
        {
            if (FormatOf(filename) != System.Drawing.Imaging.ImageFormat.Tiff)
            {
                image.Save(filename, FormatOf(filename));
                return;
            }
            const int TileSize = 256;
            using (Bitmap rgb = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            using (Tiff tiff = Tiff.Open(filename, "w"))
            {
                using (Graphics graphics = Graphics.FromImage(rgb))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                tiff.SetField(TiffTag.IMAGEWIDTH, rgb.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, rgb.Height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                tiff.SetField(tiled ? TiffTag.TILEWIDTH : TiffTag.ROWSPERSTRIP, tiled ? TileSize : rgb.Height);
                if (tiled)
                {
                    tiff.SetField(TiffTag.TILELENGTH, TileSize);
                }
                BitmapData data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, rgb.PixelFormat);
                try
                {
                    byte[] row = new byte[rgb.Width * 3];
                    byte[][] tiles = new byte[(rgb.Width + TileSize - 1) / TileSize][];
                    for (int y = 0; y < rgb.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        for (int x = 0; x < row.Length; x += 3)
                        {
                            // GDI+ keeps B G R; the TIFF holds R G B.
                            byte blue = row[x];
                            row[x] = row[x + 2];
                            row[x + 2] = blue;
                        }
                        if (!tiled)
                        {
                            tiff.WriteScanline(row, y);
                            continue;
                        }
                        for (int column = 0; column < tiles.Length; column++)
                        {
                            tiles[column] = y % TileSize == 0 ? new byte[TileSize * TileSize * 3] : tiles[column];
                            Array.Copy(row, column * TileSize * 3, tiles[column], (y % TileSize) * TileSize * 3, Math.Min(TileSize, rgb.Width - column * TileSize) * 3);
                            if (y % TileSize == TileSize - 1 || y == rgb.Height - 1)
                            {
                                tiff.WriteTile(tiles[column], column * TileSize, y, 0, 0);
                            }
                        }
                    }
                }
                finally
                {
                    rgb.UnlockBits(data);
                }
            }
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
                Save(image, filename, true);
                OnProgressChanged(100);
            }
        }

        private static System.Drawing.Imaging.ImageFormat FormatOf(string filename)
        {
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".tif":
                case ".tiff":
                    return System.Drawing.Imaging.ImageFormat.Tiff;
                case ".jpg":
                case ".jpeg":
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ".bmp":
                    return System.Drawing.Imaging.ImageFormat.Bmp;
                default:
                    return System.Drawing.Imaging.ImageFormat.Png;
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

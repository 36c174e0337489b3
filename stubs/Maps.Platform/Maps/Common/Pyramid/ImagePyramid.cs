// Stand-in for the plug-in framework's image pyramid: an image kept as full-resolution tiles in a tile store, drawn into with GDI+ and painted scaled down into a parallelogram.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Maps.Common.Pyramid
{
    public class ImagePyramid
    {
        /// <summary>Tile file names under the store's folder: {0} level, {1} column, {2} row.</summary>
        public static readonly string DefaultTilePathTemplate = "{0}" + Path.DirectorySeparatorChar + "{1}_{2}.png";

        private readonly PerseusTileImageProvider provider;

        /// <summary>origin is where the image's top left pixel lies in the tile grid.</summary>
        public ImagePyramid(Size tileSize, Point origin, Size imageSize, PerseusTileImageProvider provider)
        {
            TileSize = tileSize;
            Origin = origin;
            ImageSize = imageSize;
            this.provider = provider;
        }

        public Size TileSize { get; }

        public Point Origin { get; }

        public Size ImageSize { get; }

        public SizeLength PhysicalSize { get; set; }

        public PyramidParameters Parameters => new PyramidParameters
        {
            ImageSize = ImageSize,
            TileSize = TileSize,
            PhysicalSize = PhysicalSize,
            PixelSize = PhysicalSize == null ? null : new SizeLength(PhysicalSize.Width / ImageSize.Width, PhysicalSize.Height / ImageSize.Height),
        };

        /// <summary>Draws the image into the pyramid's pixels at destination (image pixels).</summary>
        public void DrawImage(Image image, Rectangle destination)
        {
            Rectangle target = Rectangle.Intersect(destination, new Rectangle(Point.Empty, ImageSize));
            foreach (Point tile in TilesOver(target))
            {
                Rectangle tileArea = TileArea(tile);
                using (Bitmap copy = new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(copy))
                    {
                        Bitmap stored = provider.GetTile(0, tile.X, tile.Y);
                        if (stored != null)
                        {
                            graphics.DrawImageUnscaled(stored, 0, 0);
                        }
                        graphics.SetClip(new Rectangle(target.X - tileArea.X, target.Y - tileArea.Y, target.Width, target.Height));
                        graphics.DrawImage(image, new Rectangle(destination.X - tileArea.X, destination.Y - tileArea.Y, destination.Width, destination.Height));
                    }
                    provider.SetTile(0, tile.X, tile.Y, copy);
                }
            }
        }

        public void DrawImage(BitmapSource image, Rectangle destination)
        {
            FormatConvertedBitmap bgra = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            using (Bitmap bitmap = new Bitmap(bgra.PixelWidth, bgra.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                try
                {
                    bgra.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                DrawImage(bitmap, destination);
            }
        }

        /// <summary>
        /// Paints the source area (image pixels) into the parallelogram of destPoints (top left, top
        /// right, bottom left). Tiles are reduced by a power of two near the painted size first.
        /// </summary>
        public void Paint(Rectangle sourceRect, PointF[] destPoints, Graphics graphics, ImageAttributes attributes, bool quality, bool highQualityLowSpeed)
        {
            Rectangle source = Rectangle.Intersect(sourceRect, new Rectangle(Point.Empty, ImageSize));
            if (source.Width <= 0 || source.Height <= 0)
            {
                return;
            }
            double destWidth = Distance(destPoints[0], destPoints[1]);
            double destHeight = Distance(destPoints[0], destPoints[2]);
            double reduction = Math.Min(sourceRect.Width / Math.Max(destWidth, 1), sourceRect.Height / Math.Max(destHeight, 1));
            int scale = 1;
            while (scale * 2 <= reduction)
            {
                scale *= 2;
            }
            using (Bitmap composite = new Bitmap(Math.Max(1, source.Width / scale), Math.Max(1, source.Height / scale), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics compositeGraphics = Graphics.FromImage(composite))
                {
                    compositeGraphics.InterpolationMode = scale > 1 ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                    foreach (Point tile in TilesOver(source))
                    {
                        Bitmap stored = provider.GetTile(0, tile.X, tile.Y);
                        if (stored != null)
                        {
                            Rectangle tileArea = TileArea(tile);
                            RectangleF target = new RectangleF((float)(tileArea.X - source.X) / scale, (float)(tileArea.Y - source.Y) / scale, (float)tileArea.Width / scale, (float)tileArea.Height / scale);
                            compositeGraphics.DrawImage(stored, target, new RectangleF(0, 0, stored.Width, stored.Height), GraphicsUnit.Pixel);
                        }
                    }
                }
                PointF[] target3 = Corners(sourceRect, source, destPoints);
                graphics.InterpolationMode = highQualityLowSpeed ? InterpolationMode.HighQualityBicubic : quality ? InterpolationMode.Bilinear : InterpolationMode.NearestNeighbor;
                graphics.DrawImage(composite, target3, new RectangleF(0, 0, composite.Width, composite.Height), GraphicsUnit.Pixel, attributes);
            }
        }

        /// <summary>The tiles (column, row) that hold some of the area (image pixels).</summary>
        private System.Collections.Generic.IEnumerable<Point> TilesOver(Rectangle area)
        {
            if (area.Width <= 0 || area.Height <= 0)
            {
                yield break;
            }
            for (int row = (area.Top + Origin.Y) / TileSize.Height; row <= (area.Bottom - 1 + Origin.Y) / TileSize.Height; row++)
            {
                for (int column = (area.Left + Origin.X) / TileSize.Width; column <= (area.Right - 1 + Origin.X) / TileSize.Width; column++)
                {
                    yield return new Point(column, row);
                }
            }
        }

        /// <summary>A tile's area in image pixels.</summary>
        private Rectangle TileArea(Point tile)
        {
            return new Rectangle(tile.X * TileSize.Width - Origin.X, tile.Y * TileSize.Height - Origin.Y, TileSize.Width, TileSize.Height);
        }

        /// <summary>The destination corners of the clipped source area within the full source area's parallelogram.</summary>
        private static PointF[] Corners(Rectangle full, Rectangle part, PointF[] destPoints)
        {
            PointF At(double x, double y)
            {
                double u = (x - full.X) / full.Width;
                double v = (y - full.Y) / full.Height;
                return new PointF(
                    (float)(destPoints[0].X + u * (destPoints[1].X - destPoints[0].X) + v * (destPoints[2].X - destPoints[0].X)),
                    (float)(destPoints[0].Y + u * (destPoints[1].Y - destPoints[0].Y) + v * (destPoints[2].Y - destPoints[0].Y)));
            }

            return new[] { At(part.Left, part.Top), At(part.Right, part.Top), At(part.Left, part.Bottom) };
        }

        private static double Distance(PointF a, PointF b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>What a pyramid's folder records about it: its size in pixels and on the stage.</summary>
        public class PyramidParameters
        {
            public Size ImageSize { get; set; }

            public Size TileSize { get; set; }

            public SizeLength PhysicalSize { get; set; }

            /// <summary>The stage size of one pixel; null for images that never had one.</summary>
            public SizeLength PixelSize { get; set; }
        }
    }
}

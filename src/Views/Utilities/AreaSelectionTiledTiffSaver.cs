/*
 * Streams a selected map area into a tiled, LZW-compressed RGB TIFF file. The TIFF fields are set
 * from the target size, DPI and tile size, and then each tile that an AreaSelectionEnumerator
 * produces is converted to 24-bit RGB and written at its pixel position. RunInternal waits for the
 * enumerator's Finished event before the file is closed, forwards progress and cancellation, and
 * rethrows an enumerator error. On any failure the target file is deleted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Media;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Compression = BitMiracle.LibTiff.Classic.Compression;

namespace Maps.UI.Views.Utilities
{
    public class AreaSelectionTiledTiffSaver : BackgroundProcess
    {
        private AreaSelectionEnumerator areaEnumerator;
        private readonly Size tileImageSize;
        private readonly Size targetImageSize;
        private readonly PointF targetImageDpi;
        private readonly string filename;

        public AreaSelectionTiledTiffSaver(AreaSelectionEnumerator areaEnumerator, Size tileImageSize, Size targetImageSize, PointF targetImageDpi, string filename)
            : base(true)
        {
            this.areaEnumerator = areaEnumerator;
            this.tileImageSize = tileImageSize;
            this.targetImageSize = targetImageSize;
            this.targetImageDpi = targetImageDpi;
            this.filename = filename;
        }

        protected override void RunInternal()
        {
            try
            {
                this.filename.Trim();
                if (this.filename.Length > 0)
                {
                    using (Tiff tif = Tiff.Open(this.filename, "w"))
                    {
                        PixelFormat pixelformat = PixelFormats.Rgb24;
                        tif.SetWidth(this.targetImageSize.Width);
                        tif.SetHeight(this.targetImageSize.Height);
                        // The DPI is cast to int, so fractions are dropped: 299.7 becomes 299.
                        tif.SetHorizontalResolution((int)this.targetImageDpi.X);
                        tif.SetVerticalResolution((int)this.targetImageDpi.Y);
                        // TIFF requires tile width and height to be multiples of 16, so
                        // tileImageSize must meet that rule.
                        tif.SetTileWidth(this.tileImageSize.Width);
                        tif.SetTileHeight(this.tileImageSize.Height);
                        tif.SetCompression(Compression.LZW);
                        tif.SetPixelFormat(pixelformat);
                        // The contiguous planar layout keeps the R, G and B bytes of each pixel
                        // together, which matches the 24-bit raster that CopyTileToRaster
                        // produces.
                        tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                        // One raster buffer is shared by all tile callbacks: it is allocated from
                        // the first tile and refilled in place after that.
                        byte[] raster = null;
                        ManualResetEvent finished = new ManualResetEvent(false);
                        this.areaEnumerator.TileEnumerated += (s, e) =>
                        {
                            this.CopyTileToRaster(e.Tile, ref raster);
                            // The tile coordinates are pixel positions in the full image; the last
                            // two arguments select depth 0 and sample 0.
                            tif.WriteTile(raster, e.Tile.PixelX, e.Tile.PixelY, 0, 0);
                        };
                        this.areaEnumerator.ProgressChanged += (s, e) =>
                                {
                                    if (this.Cancelled)
                                    {
                                        this.areaEnumerator.Cancel();
                                    }
                                    OnProgressChanged(e.ProgressPercentage);
                                }
                                ;
                        this.areaEnumerator.Finished += (s, e) => finished.Set();

                        this.areaEnumerator.Run();
                        // The using block closes the TIFF only after this wait, so every
                        // enumerated tile is written before the file is finalised.
                        finished.WaitOne();

                        if (this.areaEnumerator.Exception != null)
                        {
                            throw new Exception("Exception thrown from AreaSelectionEnumerator", this.areaEnumerator.Exception);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugins.Services.Log.Error("Exception thrown during imagePyramid selection save to TiledTiff", ex);
                this.Exception = ex;
                if (!string.IsNullOrEmpty(this.filename))
                {
                    try
                    {
                        File.Delete(this.filename);
                    }
                    catch (Exception ex2)
                    {
                        Plugins.Services.Log.Error("Exception thrown deleting TiledTiff image saved selection from disk", ex2);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the tile's 32-bit BGRA bitmap to 24-bit RGB bytes, allocating a new array only
        /// on the first call and reusing it for later tiles.
        /// </summary>
        private void CopyTileToRaster(AreaSelectionTile tile, ref byte[] raster)
        {
            if (raster == null)
            {
                raster = tile.Bitmap.Convert32BGRATo24RGBRaster();
            }
            else
            {
                tile.Bitmap.Convert32BGRATo24RGBRaster(raster);
            }
        }
    }
}

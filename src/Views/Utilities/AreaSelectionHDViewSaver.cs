/*
 * Writes a selected map area to disk as an image pyramid under a target folder. An
 * AreaSelectionEnumerator produces tiles, and each tile is drawn into the pyramid at its pixel
 * position; pyramid parameters are written before and after the tiles. RunInternal blocks until
 * the enumerator's Finished event, forwards progress, passes cancellation on and turns an
 * enumerator error into an exception. On failure it logs the error, records the exception and
 * deletes whichever folder this run created.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Maps.UI.Views.Utilities
{
    public class AreaSelectionHDViewSaver : BackgroundProcess
    {
        private AreaSelectionEnumerator areaEnumerator;
        private readonly Size tileImageSize;
        private readonly Size targetImageSize;
        private readonly string targetLocation;
        private readonly SizeLength targetPhysicalSize;

        public AreaSelectionHDViewSaver(AreaSelectionEnumerator areaEnumerator, Size tileImageSize, Size targetImageSize, string targetLocation, SizeLength targetPhysicalSize)
            : base(true)
        {
            this.areaEnumerator = areaEnumerator;
            this.tileImageSize = tileImageSize;
            this.targetPhysicalSize = targetPhysicalSize;
            this.targetImageSize = targetImageSize;
            this.targetLocation = targetLocation;
        }

        protected override void RunInternal()
        {
            ImagePyramid imagePyramid = null;
            string createdFolder = null;
            try
            {
                this.targetLocation.Trim();
                if (this.targetLocation.Length > 0)
                {
                    Size defaultTileSize = new Size(1024, 1024);
                    string dataFolder = Path.Combine(this.targetLocation, "data");
                    // Remembers the outermost folder that does not exist yet, so cleanup removes
                    // only what this run creates: a missing targetLocation itself, otherwise a
                    // missing data subfolder, otherwise nothing.
                    createdFolder = !Directory.Exists(this.targetLocation) ? this.targetLocation : (!Directory.Exists(dataFolder) ? dataFolder : null);
                    using (PerseusTileImageProvider provider =
                        new PerseusTileImageProvider(Path.Combine(this.targetLocation, "data"), defaultTileSize, 
                        ImagePyramid.DefaultTilePathTemplate, 33554432L, false))
                    {
                        // The pyramid spans targetImageSize from the origin, with 1024-pixel
                        // square tiles that the provider stores in the data folder.
                        imagePyramid = new ImagePyramid(defaultTileSize, Point.Empty, targetImageSize, provider);
                        imagePyramid.PhysicalSize = targetPhysicalSize;

                        Rendario.Applications.Perseus.ImagePyramidManager.PerseusImagePyramidManager.WritePyramidParameters(this.targetLocation, imagePyramid);

                        // Waiting on this event, which Finished sets, keeps the provider open
                        // inside the using block until the enumerator reports completion.
                        ManualResetEvent finished = new ManualResetEvent(false);
                        this.areaEnumerator.TileEnumerated += (s, e) => this.CopyTile(imagePyramid, e.Tile);
                        this.areaEnumerator.ProgressChanged += (s, e) =>
                                {
                                    // Cancellation is checked only when progress is reported, and
                                    // it is passed on to the enumerator.
                                    if (this.Cancelled)
                                    {
                                        this.areaEnumerator.Cancel();
                                    }
                                    this.OnProgressChanged(e.ProgressPercentage);
                                }
                                ;
                        this.areaEnumerator.Finished += (s, e) => finished.Set();

                        this.areaEnumerator.Run();
                        finished.WaitOne();

                        // An error recorded by the enumerator is rethrown here, so the catch below
                        // logs it and removes the created folder.
                        if (this.areaEnumerator.Exception != null)
                        {
                            throw new Exception("Exception thrown from AreaSelectionEnumerator", this.areaEnumerator.Exception);
                        }
                        // Writes the parameters again once the enumeration has finished.
                        Rendario.Applications.Perseus.ImagePyramidManager.PerseusImagePyramidManager.WritePyramidParameters(this.targetLocation, imagePyramid);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugins.Services.Log.Error("Exception thrown during imagePyramid selection save to HDView", ex);
                this.Exception = ex;
                // A folder created by this save is deleted only once the pyramid object exists;
                // earlier failures leave targetLocation untouched.
                if ((imagePyramid != null) && (createdFolder != null))
                {
                    try
                    {
                        // Deletes recursively only the folder that did not exist before the save.
                        Directory.Delete(createdFolder, true);
                    }
                    catch (Exception ex2)
                    {
                        Plugins.Services.Log.Error("Exception thrown during deleting imagePyramid selection from disc", ex2);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one tile at its pixel offset, cropping first any tile that runs past the right or
        /// bottom edge of the pyramid image. For example, with an image width of 1000 and a
        /// 256-wide tile at PixelX 768, 1024 &gt; 1000, so the width becomes 1000 - 768 = 232.
        /// </summary>
        private void CopyTile(ImagePyramid pyramid, AreaSelectionTile tile)
        {
            if ((tile.PixelX + tile.Bitmap.Width > pyramid.ImageSize.Width) || 
                (tile.PixelY + tile.Bitmap.Height > pyramid.ImageSize.Height))
            {
                // Each dimension is cropped on its own, so a tile that crosses only the bottom
                // edge keeps its full width.
                int width = tile.PixelX + tile.Bitmap.Width > pyramid.ImageSize.Width ? pyramid.ImageSize.Width - tile.PixelX : tile.Bitmap.Width;
                int height = tile.PixelY + tile.Bitmap.Height > pyramid.ImageSize.Height ? pyramid.ImageSize.Height - tile.PixelY : tile.Bitmap.Height;

                CroppedBitmap croppedTile = new CroppedBitmap(tile.Bitmap.GetBitmapSource(), new System.Windows.Int32Rect(0, 0, width, height));
                pyramid.DrawImage(croppedTile, new Rectangle(tile.PixelX, tile.PixelY, width, height));
            }
            else
            {
                pyramid.DrawImage(tile.Bitmap, new Rectangle(tile.PixelX, tile.PixelY, tile.Bitmap.Width, tile.Bitmap.Height));
            }
        }
    }
}

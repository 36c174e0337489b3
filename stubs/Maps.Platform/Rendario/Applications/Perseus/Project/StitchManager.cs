// Stand-in for the application core's stitch manager: keeps stitching data with the layer, sizes the stitched image from the tile grid and offers the output formats; registering tiles is the core's image work, which the stand-in leaves out (no registrations, nothing to stop or re-place).
using System;
using System.Drawing;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class StitchManager : IStitchManager
    {
        /// <summary>Classic TIFF files address at most 4 GiB.</summary>
        private const long MaxTiffBytes = 4L * 1024 * 1024 * 1024;

        public event EventHandler RegistrationSuccessiveErrors
        {
            add { }
            remove { }
        }

        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectFolder, bool createTileSet)
        {
            StitchingDataStore data = StitchingDataStoreManager.LoadTileLayerStitchData(tileLayer, projectFolder);
            if (createTileSet && data.TileSet == null)
            {
                data.TileSet = new TileSet(tileLayer.GetTilesLocation(projectFolder));
            }
            return data;
        }

        public void SaveStitchingDataStore(StitchingDataStore stitchingData, TileLayer tileLayer, string projectFolder)
        {
            StitchingDataStoreManager.SaveTileLayerStitchData(tileLayer, stitchingData, projectFolder);
        }

        public void Reoptomize(TileLayer tileLayer, string projectFolder)
        {
        }

        public void StopRegistration(TileLayer tileLayer)
        {
        }

        public IBackgroundProcess CreateRegistrationWatcher(TileLayer tileLayer)
        {
            return new RegistrationWatcher(tileLayer);
        }

        /// <summary>The pixel size of the whole tile grid at the nominal tile positions (the stand-in stitches the whole layer, so selection and cropping change nothing).</summary>
        public Size GetStitchedSize(TileLayer tileLayer, TileLayerSelection selection, bool cropImage)
        {
            Size tile = tileLayer.ScanResolution;
            double width = tile.Width * (1 + (tileLayer.Columns - 1) * (1 - tileLayer.OverlapHorizontal.RawValue / 100));
            double height = tile.Height * (1 + (tileLayer.Rows - 1) * (1 - tileLayer.OverlapVertical.RawValue / 100));
            return new Size((int)Math.Round(width), (int)Math.Round(height));
        }

        public ImageFormat[] GetSupportedOutputImageFormats(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat)
        {
            return new[] { ImageFormat.Tiff, ImageFormat.Raw }.Where(format => format != ImageFormat.Tiff || CanStitchToTiff(stitchedSize, pixelFormat)).ToArray();
        }

        public bool CanStitchToTiff(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat)
        {
            return (long)stitchedSize.Width * stitchedSize.Height * pixelFormat.BitsPerPixel / 8 < MaxTiffBytes;
        }

        /// <summary>The stand-in has no reasons to recommend options.</summary>
        public RecommendedStitchingOptions GetRecommendedStitchingOptions(TileLayer tileLayer, string projectFolder)
        {
            return default;
        }
    }
}

// Stand-in for the application core's stitch manager: stitching data of tile layers, output sizes and formats, and tile registration.
using System;
using System.Drawing;
using Maps.Plugins.Interfaces.Services;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IStitchManager
    {
        event EventHandler RegistrationSuccessiveErrors;

        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectFolder, bool createTileSet);

        void SaveStitchingDataStore(StitchingDataStore stitchingData, TileLayer tileLayer, string projectFolder);

        /// <summary>Places the tiles again from their registrations.</summary>
        void Reoptomize(TileLayer tileLayer, string projectFolder);

        void StopRegistration(TileLayer tileLayer);

        IBackgroundProcess CreateRegistrationWatcher(TileLayer tileLayer);

        Size GetStitchedSize(TileLayer tileLayer, TileLayerSelection selection, bool cropImage);

        ImageFormat[] GetSupportedOutputImageFormats(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat);

        bool CanStitchToTiff(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat);

        RecommendedStitchingOptions GetRecommendedStitchingOptions(TileLayer tileLayer, string projectFolder);
    }
}

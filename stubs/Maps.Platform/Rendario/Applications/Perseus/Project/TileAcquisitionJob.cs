// Stand-in for the simulated microscope's acquisition job of a tile set: drives the stage to each queued tile, saves a
// blank frame per channel, plane and time frame into the layer's tile folder, then registers the acquired tiles and
// writes the layer's pyramid of each channel. Its channels' histograms are dropped, so that they are counted again
// from the new frames, and the image analysis manager tells that their analysers changed.
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    public class TileAcquisitionJob : JobBase, IAcquisitionJob
    {
        private readonly string projectFolder;
        private readonly IMicroscopeManager microscope;

        public TileAcquisitionJob(TileLayer tileLayer, string projectFolder, IMicroscopeManager microscope)
            : base("Acquisition of '" + tileLayer.DisplayName + "'", tileLayer)
        {
            TileLayer = tileLayer;
            this.projectFolder = projectFolder;
            this.microscope = microscope;
        }

        public TileLayer TileLayer { get; }

        /// <summary>A 32-bit frame, uncompressed, per channel, plane and time frame of each tile still to acquire.</summary>
        public override long RequiredSpace => TileLayer.Tiles.Cast<TileData>().Count(tile => tile.Queued && !tile.Acquired)
            * (long)System.Math.Max(1, TileLayer.ChannelDefinitions.Count) * TileLayer.Planes * TileLayer.TimeFrames
            * TileLayer.ScanResolution.Width * TileLayer.ScanResolution.Height * 4;

        public override void Run(JobContext context)
        {
            TileData[] tiles = TileLayer.Tiles.Cast<TileData>().Where(tile => tile.Queued && !tile.Acquired).ToArray();
            Directory.CreateDirectory(TileLayer.GetTilesLocation(projectFolder));
            RunSteps(context, tiles.Length, i => "Acquiring tile " + (i + 1) + " of " + tiles.Length, i =>
            {
                TileData tile = tiles[i];
                double stepX = TileLayer.TileHfw.Meters * (1 - TileLayer.OverlapHorizontal.RawValue / 100);
                double stepY = TileLayer.TileVfw.Meters * (1 - TileLayer.OverlapVertical.RawValue / 100);
                Position origin = TileLayer.Origin;
                microscope.MoveTo(this, new Position(new Rendario.Common.Quantities.Length((origin.X?.Value ?? 0) + (tile.Column - (TileLayer.Columns - 1) / 2.0) * stepX),
                    new Rendario.Common.Quantities.Length((origin.Y?.Value ?? 0) - (tile.Row - (TileLayer.Rows - 1) / 2.0) * stepY), origin.Z, origin.R, origin.T).ToBaseType());
                using (var frame = new Bitmap(TileLayer.ScanResolution.Width, TileLayer.ScanResolution.Height))
                {
                    for (int channel = 0; channel < System.Math.Max(1, TileLayer.ChannelDefinitions.Count); channel++)
                    {
                        for (int plane = TileLayer.FirstPlaneIndex; plane < TileLayer.FirstPlaneIndex + TileLayer.Planes; plane++)
                        {
                            for (int timeFrame = 0; timeFrame < TileLayer.TimeFrames; timeFrame++)
                            {
                                string filename = $"Tile_{tile.Row + 1:000}-{tile.Column + 1:000}-{channel}_{plane}-{timeFrame}.png";
                                frame.Save(TileLayer.GetFullTileName(projectFolder, filename), System.Drawing.Imaging.ImageFormat.Png);
                                tile.SetImageFilename(channel, plane, timeFrame, filename);
                            }
                        }
                    }
                }
                tile.Queued = false;
            });
            MapsServices.GetService<IRegistrationService>().Register(TileLayer, TileLayer.ReferenceChannelIndex, null);
            Rendario.Applications.Perseus.ImagePyramidManager.PerseusImagePyramidManager.WriteTileLayerPyramids(TileLayer, projectFolder);
            foreach (ChannelDefinition channel in TileLayer.ChannelDefinitions)
            {
                MapsServices.GetService<IHistogramService>().UnregisterHistogram(channel.Guid);
                (MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IPerseusApplication>().ImageAnalysisManager as ImageAnalysisManager)?.OnAnalyzersChanged(channel.Guid);
            }
        }
    }
}

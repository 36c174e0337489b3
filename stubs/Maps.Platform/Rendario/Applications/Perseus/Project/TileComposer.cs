// Stand-in for the application core's stitching of tile images: places each acquired tile's image at its place from
// the registrations (once the tiles were placed again from them) or else its nominal grid position in one image (of the
// tiles a selection covers, scaled to a given width or at most 2048 pixels wide), and adds a made image to the project as a layer.
using System;
using System.Drawing;
using System.IO;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public static class TileComposer
    {
        private const int MaxWidth = 2048;

        /// <summary>
        /// The tiles' images of a channel, plane and time frame in one image (of the selection's tiles only, when one is
        /// given; width pixels wide, when given); tiles without one stay black.
        /// </summary>
        public static Bitmap Compose(TileLayer tileLayer, string projectFolder, int channel, int plane, int timeFrame, TileLayerSelection selection = null, int? width = null)
        {
            Size tile = tileLayer.ScanResolution;
            double stepX = tile.Width * (1 - tileLayer.OverlapHorizontal.RawValue / 100);
            double stepY = tile.Height * (1 - tileLayer.OverlapVertical.RawValue / 100);
            Rectangle covered = selection == null ? new Rectangle(0, 0, (int)tileLayer.Columns, (int)tileLayer.Rows)
                : Rectangle.FromLTRB(selection.MinColumn, selection.MinRow, selection.MaxColumn + 1, selection.MaxRow + 1);
            double fullWidth = tile.Width + (covered.Width - 1) * stepX;
            double scale = width.HasValue ? (double)width.Value / fullWidth : Math.Min(1, MaxWidth / fullWidth);
            var result = new Bitmap(Math.Max(1, (int)Math.Round(fullWidth * scale)),
                Math.Max(1, (int)Math.Round((tile.Height + (covered.Height - 1) * stepY) * scale)));
            Rendario.Stitching.Types.TileSet placed = StitchingDataStoreManager.LoadTileLayerStitchData(tileLayer, projectFolder).TileSet;
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.Clear(Color.Black);
                foreach (TileData data in tileLayer.Tiles)
                {
                    if (!covered.Contains(data.Column, data.Row))
                    {
                        continue;
                    }
                    string filename = data.GetImageFilename(channel, plane, timeFrame);
                    string path = filename == null ? null : tileLayer.GetFullTileName(projectFolder, filename);
                    if (path != null && File.Exists(path))
                    {
                        PointF place = (placed != null && placed.HasTile(data.Row, data.Column) ? placed.Tiles[data.Row, data.Column].Position : null)
                            ?? new PointF((float)(data.Column * stepX), (float)(data.Row * stepY));
                        using (Image image = Image.FromFile(path))
                        {
                            graphics.DrawImage(image, (float)((place.X - covered.X * stepX) * scale), (float)((place.Y - covered.Y * stepY) * scale),
                                (float)(tile.Width * scale), (float)(tile.Height * scale));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Adds an image layer of a file in the project folder next to the source layer, covering the same area.</summary>
        public static ImageLayer AddImageLayer(VisibleLayerBase source, string projectFolder, string imageFile, string name)
        {
            PerseusProject project = MapsServices.GetService<IProjectService>().CurrentProject;
            string relative = imageFile.Substring(projectFolder.Length).TrimStart('\\', '/');
            var layer = new ImageLayer(projectFolder, relative) { HorizontalFieldWidth = source.TotalHfw, LayerRotation = source.LayerRotation, PluginGuid = source.PluginGuid };
            layer.StagePosition = source.StagePosition;
            layer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = name });
            MapsServices.GetService<IDispatcherService>().Invoke(() =>
            {
                ILayerGroup owner = (ILayerGroup)project.FindOwnerGroup(source, false) ?? project.GetCurrentLayerGroup();
                layer.DisplayName = project.GetUniqueLayerName(owner, name);
                owner.Layers.Add(layer);
            });
            return layer;
        }
    }
}

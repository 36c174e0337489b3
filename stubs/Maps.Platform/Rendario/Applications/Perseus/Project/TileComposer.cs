// Stand-in for the application core's stitching of tile images: places each acquired tile's image at its place from
// the registrations (once the tiles were placed again from them, and when the caller uses the calculated places) or else
// its nominal grid position in one image (of the tiles a selection covers, cropped if asked, scaled to a given width or
// at most 2048 pixels wide), and adds a made image to the project as a layer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public static class TileComposer
    {
        private const int MaxWidth = 2048;

        /// <summary>
        /// The tiles' images of a channel, plane and time frame in one image (of the selection's tiles only, when one is
        /// given; cropped as <see cref="GetArea"/> says; width pixels wide, when given); tiles without one stay black.
        /// </summary>
        public static Bitmap Compose(TileLayer tileLayer, string projectFolder, int channel, int plane, int timeFrame, TileLayerSelection selection = null, int? width = null,
            bool useCalculatedPositions = true, bool cropImage = false)
        {
            Size tile = tileLayer.ScanResolution;
            TileSet placed = GetPlaces(tileLayer, projectFolder, useCalculatedPositions);
            RectangleF area = GetArea(tileLayer, placed, selection, cropImage);
            double scale = width.HasValue ? width.Value / area.Width : Math.Min(1, MaxWidth / area.Width);
            var result = new Bitmap(Math.Max(1, (int)Math.Round(area.Width * scale)), Math.Max(1, (int)Math.Round(area.Height * scale)));
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.Clear(Color.Black);
                foreach (TileData data in Covered(tileLayer, selection))
                {
                    string filename = data.GetImageFilename(channel, plane, timeFrame);
                    string path = filename == null ? null : tileLayer.GetFullTileName(projectFolder, filename);
                    if (path != null && File.Exists(path))
                    {
                        PointF place = Place(tileLayer, placed, data);
                        using (Image image = Image.FromFile(path))
                        {
                            graphics.DrawImage(image, (float)((place.X - area.X) * scale), (float)((place.Y - area.Y) * scale),
                                (float)(tile.Width * scale), (float)(tile.Height * scale));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>The tiles' places from their registrations, when asked for and the tiles were placed from them; else null (their grid places).</summary>
        public static TileSet GetPlaces(TileLayer tileLayer, string projectFolder, bool useCalculatedPositions)
        {
            return useCalculatedPositions ? StitchingDataStoreManager.LoadTileLayerStitchData(tileLayer, projectFolder).TileSet : null;
        }

        /// <summary>
        /// The part of the tile grid (in its tiles' pixels, from the first tile's corner) that a stitch of the selection's
        /// tiles (all tiles without one) covers. Cropped, it is only what the acquired tiles at their places cover on each
        /// edge: from the innermost of the rows' first acquired tiles to the innermost of their last ones, and so for the
        /// columns.
        /// </summary>
        public static RectangleF GetArea(TileLayer tileLayer, TileSet placed, TileLayerSelection selection, bool cropImage)
        {
            Size tile = tileLayer.ScanResolution;
            Rectangle cells = Cells(tileLayer, selection);
            SizeF step = Step(tileLayer);
            var area = new RectangleF(cells.X * step.Width, cells.Y * step.Height, tile.Width + (cells.Width - 1) * step.Width, tile.Height + (cells.Height - 1) * step.Height);
            List<TileData> acquired = Covered(tileLayer, selection).Where(data => data.Acquired).ToList();
            if (!cropImage || acquired.Count == 0)
            {
                return area;
            }
            float left = acquired.GroupBy(data => data.Row).Max(row => row.Min(data => Place(tileLayer, placed, data).X));
            float right = acquired.GroupBy(data => data.Row).Min(row => row.Max(data => Place(tileLayer, placed, data).X)) + tile.Width;
            float top = acquired.GroupBy(data => data.Column).Max(column => column.Min(data => Place(tileLayer, placed, data).Y));
            float bottom = acquired.GroupBy(data => data.Column).Min(column => column.Max(data => Place(tileLayer, placed, data).Y)) + tile.Height;
            return RectangleF.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
        }

        private static Rectangle Cells(TileLayer tileLayer, TileLayerSelection selection)
        {
            return selection == null ? new Rectangle(0, 0, (int)tileLayer.Columns, (int)tileLayer.Rows)
                : Rectangle.FromLTRB(selection.MinColumn, selection.MinRow, selection.MaxColumn + 1, selection.MaxRow + 1);
        }

        private static IEnumerable<TileData> Covered(TileLayer tileLayer, TileLayerSelection selection)
        {
            Rectangle cells = Cells(tileLayer, selection);
            return tileLayer.Tiles.Cast<TileData>().Where(data => cells.Contains(data.Column, data.Row));
        }

        private static SizeF Step(TileLayer tileLayer)
        {
            return new SizeF((float)(tileLayer.ScanResolution.Width * (1 - tileLayer.OverlapHorizontal.RawValue / 100)),
                (float)(tileLayer.ScanResolution.Height * (1 - tileLayer.OverlapVertical.RawValue / 100)));
        }

        private static PointF Place(TileLayer tileLayer, TileSet placed, TileData data)
        {
            SizeF step = Step(tileLayer);
            return (placed != null && placed.HasTile(data.Row, data.Column) ? placed.Tiles[data.Row, data.Column].Position : null)
                ?? new PointF(data.Column * step.Width, data.Row * step.Height);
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

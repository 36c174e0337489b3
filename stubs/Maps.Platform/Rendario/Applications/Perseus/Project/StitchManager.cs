// Stand-in for the application core's stitch manager: keeps stitching data with the layer (one store a layer while the program runs, its registrations made from the tiles' registration details), places the tiles again from their registrations, sizes the stitched image from the tile grid (cropped as asked), recommends not to crop a tile set with missing tiles and offers the output formats; registration runs with the acquisition, so there is nothing to stop.
using System;
using System.Collections.Generic;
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

        private readonly Dictionary<Guid, StitchingDataStore> stores = new Dictionary<Guid, StitchingDataStore>();

        public event EventHandler RegistrationSuccessiveErrors
        {
            add { }
            remove { }
        }

        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectFolder, bool createTileSet)
        {
            StitchingDataStore data;
            lock (stores)
            {
                if (!stores.TryGetValue(tileLayer.Guid, out data))
                {
                    stores[tileLayer.Guid] = data = StitchingDataStoreManager.LoadTileLayerStitchData(tileLayer, projectFolder);
                }
            }
            lock (data.SyncObject)
            {
                if (createTileSet && data.TileSet == null)
                {
                    data.TileSet = new TileSet(tileLayer.GetTilesLocation(projectFolder));
                }
                if (!data.Registrations.All.Any())
                {
                    AddRegistrations(tileLayer, data);
                }
            }
            return data;
        }

        public void SaveStitchingDataStore(StitchingDataStore stitchingData, TileLayer tileLayer, string projectFolder)
        {
            lock (stores)
            {
                stores[tileLayer.Guid] = stitchingData;
            }
            StitchingDataStoreManager.SaveTileLayerStitchData(tileLayer, stitchingData, projectFolder);
        }

        /// <summary>
        /// Places each tile (row by row) from its left neighbour, or else its upper one, through their valid registration,
        /// and at its grid place when it has neither; tells each registered tile which of its registrations are valid; saves the data.
        /// </summary>
        public void Reoptomize(TileLayer tileLayer, string projectFolder)
        {
            StitchingDataStore data = GetStitchingDataStore(tileLayer, projectFolder, true);
            SizeF step = GetStep(tileLayer);
            lock (data.SyncObject)
            {
                for (int row = 0; row < tileLayer.Rows; row++)
                {
                    for (int column = 0; column < tileLayer.Columns; column++)
                    {
                        Tile tile = data.TileSet.Tiles[row, column];
                        tile.Position = new PointF(column * step.Width, row * step.Height);
                        if (!Place(data, tile, AdjacentPosition.Left))
                        {
                            Place(data, tile, AdjacentPosition.Top);
                        }

                        TileData tileData = tileLayer.Tiles[column, row];
                        if (tileData.RegistrationDetails.IsRegistered)
                        {
                            IDictionary<AdjacentPosition, TileRegistration> registrations = data.Registrations.GetNeighborRegistrationsToTile(new TileKey(row, column));
                            bool IsValid(AdjacentPosition position) => registrations.TryGetValue(position, out TileRegistration registration) && registration.IsValid;
                            tileData.RegistrationDetails = new TileRegistrationDetails
                            {
                                IsRegistered = true,
                                IsValid = registrations.Values.All(registration => registration.IsValid),
                                TopRegistrationIsValid = IsValid(AdjacentPosition.Top),
                                RightRegistrationIsValid = IsValid(AdjacentPosition.Right),
                                BottomRegistrationIsValid = IsValid(AdjacentPosition.Bottom),
                                LeftRegistrationIsValid = IsValid(AdjacentPosition.Left)
                            };
                        }
                    }
                }
            }
            SaveStitchingDataStore(data, tileLayer, projectFolder);
        }

        /// <summary>Places the tile from its neighbour at the given place (Left or Top) when their registration is valid.</summary>
        private static bool Place(StitchingDataStore data, Tile tile, AdjacentPosition position)
        {
            if (!data.Registrations.ContainsRegistration(tile, position))
            {
                return false;
            }
            TileRegistration registration = data.Registrations.GetRegistration(position, tile);
            if (!registration.IsValid)
            {
                return false;
            }
            Tile neighbour = position == AdjacentPosition.Left ? data.TileSet.Tiles[tile.Row, tile.Column - 1] : data.TileSet.Tiles[tile.Row - 1, tile.Column];
            tile.Position = new PointF(neighbour.Position.Value.X + registration.RelativePosition.X, neighbour.Position.Value.Y + registration.RelativePosition.Y);
            return true;
        }

        /// <summary>Registrations of each registered tile to its registered right and lower neighbours at the grid step, valid as the tile's registration details say.</summary>
        private static void AddRegistrations(TileLayer tileLayer, StitchingDataStore data)
        {
            SizeF step = GetStep(tileLayer);
            foreach (TileData tile in tileLayer.Tiles)
            {
                if (!tile.RegistrationDetails.IsRegistered)
                {
                    continue;
                }
                if (tile.Column + 1 < tileLayer.Columns && tileLayer.Tiles[tile.Column + 1, tile.Row].RegistrationDetails.IsRegistered)
                {
                    data.Registrations.Add(tile.Row, tile.Column, AdjacentPosition.Right,
                        new TileRegistration(new PointF(step.Width, 0), 1, TileRegistrationMethod.Automatic) { IsValid = tile.RegistrationDetails.RightRegistrationIsValid });
                }
                if (tile.Row + 1 < tileLayer.Rows && tileLayer.Tiles[tile.Column, tile.Row + 1].RegistrationDetails.IsRegistered)
                {
                    data.Registrations.Add(tile.Row, tile.Column, AdjacentPosition.Bottom,
                        new TileRegistration(new PointF(0, step.Height), 1, TileRegistrationMethod.Automatic) { IsValid = tile.RegistrationDetails.BottomRegistrationIsValid });
                }
            }
        }

        /// <summary>The distance in pixels between the places of neighbouring tiles in the grid.</summary>
        private static SizeF GetStep(TileLayer tileLayer)
        {
            return new SizeF((float)(tileLayer.ScanResolution.Width * (1 - tileLayer.OverlapHorizontal.RawValue / 100)),
                (float)(tileLayer.ScanResolution.Height * (1 - tileLayer.OverlapVertical.RawValue / 100)));
        }

        public void StopRegistration(TileLayer tileLayer)
        {
        }

        public IBackgroundProcess CreateRegistrationWatcher(TileLayer tileLayer)
        {
            return new RegistrationWatcher(tileLayer);
        }

        /// <summary>The pixel size of the tiles the selection (or else the whole grid) covers at their grid places, cropped as TileComposer crops.</summary>
        public Size GetStitchedSize(TileLayer tileLayer, TileLayerSelection selection, bool cropImage)
        {
            return Size.Round(TileComposer.GetArea(tileLayer, null, selection, cropImage).Size);
        }

        public ImageFormat[] GetSupportedOutputImageFormats(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat)
        {
            return new[] { ImageFormat.Tiff, ImageFormat.Raw }.Where(format => format != ImageFormat.Tiff || CanStitchToTiff(stitchedSize, pixelFormat)).ToArray();
        }

        public bool CanStitchToTiff(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat)
        {
            return (long)stitchedSize.Width * stitchedSize.Height * pixelFormat.BitsPerPixel / 8 < MaxTiffBytes;
        }

        /// <summary>Recommends not to crop a tile set with tiles not acquired, as cropping would cut acquired tiles off.</summary>
        public RecommendedStitchingOptions GetRecommendedStitchingOptions(TileLayer tileLayer, string projectFolder)
        {
            return tileLayer.AllTilesAreAcquired ? RecommendedStitchingOptions.None : RecommendedStitchingOptions.NoCrop;
        }
    }
}

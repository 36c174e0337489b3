// Stand-in for the application core's tile set: a grid of tiles with channels, planes and time frames; keeps its
// tiles, selection, size and mask, raises its events and computes its counts, outline and resizing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Maps.Common.TilingMath;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Plugins.Interfaces.Services;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;
using QuantityLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class TileLayer : MultiChannelVisibleLayer, ILayerGroup, IRotatableLayer, ICloneableLayer, ILayerWithSelectableSubRegion
    {
        private Length tileHfw = Length.FromMicrometers(100);
        private System.Drawing.Size scanResolution = new System.Drawing.Size(1024, 1024);
        private Percentage overlapHorizontal;
        private Percentage overlapVertical;
        private int planes = 1;
        private int firstPlaneIndex;
        private int timeFrames = 1;
        private int displayPlane;
        private int referencePlane;
        private bool planesUnaligned;
        private int referenceChannelIndex;
        private bool autoCBCorrection;
        private bool showGridLines = true;
        private MaskShape maskShape = MaskShape.Rectangle;
        private Point[] maskPolygon;

        public TileLayer()
            : this(1, 1)
        {
        }

        public TileLayer(uint columns, uint rows)
        {
            Layers.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(HasDetectedGrid));
            Columns = columns;
            Rows = rows;
            Tiles = new TileData[columns, rows];
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    Tiles[column, row] = CreateTile(column, row);
                }
            }
        }

        public event EventHandler SelectedTilesChanged;

        /// <summary>Raised when a property of a selected tile changes.</summary>
        public event EventHandler<TilePropertyChangedEventArgs> SelectedTilePropertyChanged;

        public event EventHandler DisplayPlaneChanged;

        public event EventHandler ReferencePlaneChanged;

        public event EventHandler<TileLayerResetEventArgs> LayerReset;

        public event EventHandler<TileLayerPlaneResetEventArgs> LayerPlaneReset;

        public event EventHandler<TileLayerResizedEventArgs> Resized;

        public event EventHandler<TileDeletedEventArgs> TileDeleted;

        /// <summary>Raised when a tile gets another image file, unless tile updates are suspended.</summary>
        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;

        /// <summary>Raised by the core's file handling when a tile image is renamed; the stand-in renames no files.</summary>
        public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;

        /// <summary>The tiles, indexed [column, row].</summary>
        public TileData[,] Tiles { get; private set; }

        public uint Columns { get; private set; }

        public uint Rows { get; private set; }

        /// <summary>The centre of the tile set; the same as its stage position.</summary>
        public Position Origin
        {
            get => StagePosition;
            set => StagePosition = value;
        }

        public Length TileHfw
        {
            get => tileHfw;
            set
            {
                if (Set(ref tileHfw, value))
                {
                    OnPropertyChanged(nameof(TotalHfw));
                    OnPropertyChanged(nameof(TotalVfw));
                }
            }
        }

        /// <summary>Tile height: the tile width in the aspect ratio of the scan resolution.</summary>
        public Length TileVfw => TileHfw * ScanResolution.Height / ScanResolution.Width;

        public System.Drawing.Size ScanResolution
        {
            get => scanResolution;
            set => Set(ref scanResolution, value);
        }

        /// <summary>Tiles are kept as 16-bit gray images.</summary>
        public System.Windows.Media.PixelFormat PixelFormat => System.Windows.Media.PixelFormats.Gray16;

        public Percentage OverlapHorizontal
        {
            get => overlapHorizontal;
            set => Set(ref overlapHorizontal, value);
        }

        public Percentage OverlapVertical
        {
            get => overlapVertical;
            set => Set(ref overlapVertical, value);
        }

        /// <summary>Width of the whole grid: one tile plus a step (tile minus overlap) per further column.</summary>
        public override Length TotalHfw => TileHfw * (1 + (Columns - 1) * (1 - OverlapHorizontal.RawValue / 100));

        public override Length TotalVfw => TileVfw * (1 + (Rows - 1) * (1 - OverlapVertical.RawValue / 100));

        /// <summary>The order in which the tiles are acquired.</summary>
        public Maps.Plugins.Interfaces.TileAcquisitionOrder TileAcquisitionOrder { get; set; }

        public int Planes
        {
            get => planes;
            set => Set(ref planes, value);
        }

        /// <summary>Index of the first plane in the tiles' image names.</summary>
        public int FirstPlaneIndex
        {
            get => firstPlaneIndex;
            set => Set(ref firstPlaneIndex, value);
        }

        public int TimeFrames
        {
            get => timeFrames;
            set => Set(ref timeFrames, value);
        }

        public Length FirstPlaneDistance { get; set; } = Length.Zero;

        public Length PlaneSpacing { get; set; } = Length.Zero;

        public bool PlanesUnaligned
        {
            get => planesUnaligned;
            set => Set(ref planesUnaligned, value);
        }

        public int DisplayPlane
        {
            get => displayPlane;
            set
            {
                if (Set(ref displayPlane, value))
                {
                    DisplayPlaneChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public int ReferencePlane
        {
            get => referencePlane;
            set
            {
                if (Set(ref referencePlane, value))
                {
                    ReferencePlaneChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public int ReferenceChannelIndex
        {
            get => referenceChannelIndex;
            set => Set(ref referenceChannelIndex, value);
        }

        public bool AutoCBCorrection
        {
            get => autoCBCorrection;
            set => Set(ref autoCBCorrection, value);
        }

        public bool ShowGridLines
        {
            get => showGridLines;
            set => Set(ref showGridLines, value);
        }

        /// <summary>Whether the layer was made by processing rather than acquired.</summary>
        public bool IsGeneratedLayer { get; set; }

        /// <summary>While true, changes of tile image files raise no TileImageChanged.</summary>
        public bool SuspendTileUpdates { get; set; }

        public MaskShape MaskShape
        {
            get => maskShape;
            private set => Set(ref maskShape, value);
        }

        /// <summary>The polygon of the tile set's menu button, in view pixels, as last drawn.</summary>
        public System.Drawing.PointF[] SubRegionPolygon { get; set; }

        /// <summary>Layers shown in place of tiles that are not acquired yet.</summary>
        public PreviewLayer PreviewTileLayer { get; } = new PreviewLayer();

        public override bool CanMove => true;

        public override bool CanResize => true;

        public bool CanRotate => true;

        public Point LollipopCenter { get; set; }

        public int LollipopRadius { get; set; }

        public override bool HasAcquiredTiles => AllTiles.Any(tile => tile.Acquired);

        /// <summary>A grid squares detection has given the layer its grid squares layer.</summary>
        public bool HasDetectedGrid => Layers.OfType<GridSquaresLayer>().Any();

        public bool AllTilesAreAcquired => AllTiles.All(tile => tile.Acquired);

        /// <summary>Share of acquired tiles, from 0 to 1.</summary>
        public double AcquisitionProgress => (double)CountAcquiredTiles() / Tiles.Length;

        /// <summary>Share of registered tiles, from 0 to 1.</summary>
        public double RegistrationProgress => (double)AllTiles.Count(tile => tile.RegistrationDetails.IsRegistered) / Tiles.Length;

        private IEnumerable<TileData> AllTiles => Tiles.Cast<TileData>();

        public int CountAcquiredTiles()
        {
            return AllTiles.Count(tile => tile.Acquired);
        }

        /// <summary>The selected tiles, row by row.</summary>
        public List<TileData> GetSelectedTiles()
        {
            return AllTiles.Where(tile => tile.IsSelected).OrderBy(tile => tile.Row).ThenBy(tile => tile.Column).ToList();
        }

        /// <summary>Acquired tiles whose registration was found but is not valid.</summary>
        public List<TileData> GetFailedRegistrationTiles()
        {
            return AllTiles.Where(tile => tile.Acquired && tile.RegistrationDetails.IsRegistered && !tile.RegistrationDetails.IsValid)
                .OrderBy(tile => tile.Row).ThenBy(tile => tile.Column).ToList();
        }

        public void SelectTile(TileData tile)
        {
            if (!tile.IsSelected)
            {
                tile.IsSelected = true;
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void UnselectTile(TileData tile)
        {
            if (tile.IsSelected)
            {
                tile.IsSelected = false;
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SelectTiles(IEnumerable<TileData> tiles)
        {
            bool changed = false;
            foreach (TileData tile in tiles.Where(tile => !tile.IsSelected))
            {
                tile.IsSelected = true;
                changed = true;
            }
            if (changed)
            {
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Selects only the given tile; null clears the selection.</summary>
        public void SetSingleSelectedTile(TileData tile)
        {
            foreach (TileData other in AllTiles)
            {
                other.IsSelected = other == tile;
            }
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The folder of the tile images.</summary>
        public string GetTilesLocation(string projectFolder)
        {
            return Path.Combine(projectFolder, ProjectFileSystemPath);
        }

        public string GetFullTileName(string projectFolder, string imageFilename)
        {
            return Path.Combine(GetTilesLocation(projectFolder), imageFilename);
        }

        /// <summary>Plane description from the first plane's distance and the plane spacing; null outside the planes.</summary>
        public IPlaneInfo GetPlaneInfo(int planeIndex)
        {
            IPlaneInfo planeInfo = null;
            return GetPlaneInfo(planeIndex, ref planeInfo) ? planeInfo : null;
        }

        public bool GetPlaneInfo(int planeIndex, ref IPlaneInfo planeInfo)
        {
            if (planeIndex < 0 || planeIndex >= Planes)
            {
                return false;
            }
            Length depth = FirstPlaneDistance + PlaneSpacing * planeIndex;
            planeInfo = new PlaneInfo(depth.ToBaseType(), null);
            return true;
        }

        /// <summary>The grid geometry of the tile set.</summary>
        public StagePositioning CreateStagePositioning()
        {
            var origin = new PointLength(Origin.X?.Value ?? 0, Origin.Y?.Value ?? 0, LinearUnit.Meters);
            return new StagePositioning(origin, Columns, Rows, TileHfw, TileVfw, OverlapHorizontal, OverlapVertical);
        }

        /// <summary>Masks the tile set to the ellipse inside its outline, applied tile by tile.</summary>
        public Task ApplyEllipseMask()
        {
            maskPolygon = null;
            MaskShape = MaskShape.Ellipse;
            KeepCoveredTiles();
            return Task.CompletedTask;
        }

        /// <summary>Masks the tile set to a polygon (stage points in meters), applied tile by tile.</summary>
        public Task ApplyPolygonMask(Point[] polygon)
        {
            maskPolygon = polygon;
            MaskShape = MaskShape.Grid;
            KeepCoveredTiles();
            return Task.CompletedTask;
        }

        /// <summary>A tile that the mask doesn't cover at all and that is not acquired leaves the acquisition queue.</summary>
        private void KeepCoveredTiles()
        {
            double stepX = TileHfw.Meters * (1 - OverlapHorizontal.RawValue / 100);
            double stepY = TileVfw.Meters * (1 - OverlapVertical.RawValue / 100);
            // The polygon in the layer's own frame: around its centre, turned back by its rotation (y up, row 0 on top).
            double angle = -(LayerRotation?.Radians ?? 0);
            Point[] polygon = maskPolygon?.Select(point => new Point(point.X - (Origin.X?.Value ?? 0), point.Y - (Origin.Y?.Value ?? 0)))
                .Select(point => new Point(point.X * Math.Cos(angle) - point.Y * Math.Sin(angle), point.X * Math.Sin(angle) + point.Y * Math.Cos(angle))).ToArray();
            foreach (TileData tile in AllTiles.Where(tile => !tile.Acquired))
            {
                var area = new Rect((tile.Column - (Columns - 1) / 2.0) * stepX - TileHfw.Meters / 2, ((Rows - 1) / 2.0 - tile.Row) * stepY - TileVfw.Meters / 2,
                    TileHfw.Meters, TileVfw.Meters);
                if (!(polygon == null ? EllipseMeets(TotalHfw.Meters / 2, TotalVfw.Meters / 2, area) : PolygonMeets(polygon, area)))
                {
                    tile.Queued = false;
                }
            }
        }

        /// <summary>Drops a polygon mask that is a plain rectangle, which the grid itself already is.</summary>
        public void VerifyMaskNeeded()
        {
            if (maskPolygon != null && maskPolygon.Length == 4 && IsRectangle(maskPolygon))
            {
                maskPolygon = null;
                MaskShape = MaskShape.Rectangle;
            }
        }

        /// <summary>Called once the new layer is in the project and selected: it is shown expanded.</summary>
        public void HandleAfterLayerCreation()
        {
            IsExpanded = true;
        }

        /// <summary>Deletes the tile images and forgets the acquisition and registration of every tile.</summary>
        public void Reset(string projectFolder)
        {
            foreach (TileData tile in AllTiles)
            {
                foreach (var image in tile.ImageFilenames.ToList())
                {
                    DeleteFile(GetFullTileName(projectFolder, image.Value));
                }
                tile.ClearImageFilenames();
                tile.Queued = false;
                tile.RegistrationDetails = new TileRegistrationDetails();
            }
            OnPropertyChanged(nameof(HasAcquiredTiles));
            LayerReset?.Invoke(this, new TileLayerResetEventArgs(this));
        }

        /// <summary>Forgets one plane's images of every tile, and deletes their files if asked.</summary>
        public void ResetPlane(int plane, bool deleteFiles, PerseusProject project)
        {
            foreach (TileData tile in AllTiles)
            {
                foreach (var image in tile.ImageFilenames.Where(image => image.Key.Plane == plane).ToList())
                {
                    if (deleteFiles)
                    {
                        DeleteFile(GetFullTileName(project.FileSystemLocation, image.Value));
                    }
                    tile.SetImageFilename(image.Key.Channel, plane, image.Key.Frame, null);
                }
            }
            OnPropertyChanged(nameof(HasAcquiredTiles));
            LayerPlaneReset?.Invoke(this, new TileLayerPlaneResetEventArgs(this, plane));
        }

        /// <summary>
        /// Gives the grid other numbers of columns and rows. Tiles are added or removed on the left (else right) and top
        /// (else bottom) side; the centre moves with that side unless a new origin is given.
        /// </summary>
        public void Resize(Position? newOrigin, uint columns, uint rows, bool left, bool up, bool raiseResized, PerseusProject project)
        {
            int addedColumns = (int)columns - (int)Columns;
            int addedRows = (int)rows - (int)Rows;
            int columnShift = left ? addedColumns : 0;
            int rowShift = up ? addedRows : 0;

            var tiles = new TileData[columns, rows];
            foreach (TileData tile in AllTiles)
            {
                int column = tile.Column + columnShift;
                int row = tile.Row + rowShift;
                if (column >= 0 && column < columns && row >= 0 && row < rows)
                {
                    tile.Column = column;
                    tile.Row = row;
                    tiles[column, row] = tile;
                }
                else
                {
                    tile.PropertyChanged -= Tile_PropertyChanged;
                    TileDeleted?.Invoke(this, new TileDeletedEventArgs(this, tile));
                }
            }
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    if (tiles[column, row] == null)
                    {
                        tiles[column, row] = CreateTile(column, row);
                    }
                }
            }

            if (newOrigin == null)
            {
                // The centre moves half the added size towards the side that grew, in the layer's rotated frame.
                double dx = addedColumns * TileHfw.Meters * (1 - OverlapHorizontal.RawValue / 100) / 2 * (left ? -1 : 1);
                double dy = addedRows * TileVfw.Meters * (1 - OverlapVertical.RawValue / 100) / 2 * (up ? 1 : -1);
                double angle = LayerRotation.Radians;
                double x = (Origin.X?.Value ?? 0) + dx * Math.Cos(angle) - dy * Math.Sin(angle);
                double y = (Origin.Y?.Value ?? 0) + dx * Math.Sin(angle) + dy * Math.Cos(angle);
                newOrigin = new Position(new QuantityLength(x), new QuantityLength(y), Origin.Z, Origin.R, Origin.T);
            }

            Tiles = tiles;
            Columns = columns;
            Rows = rows;
            Origin = newOrigin.Value;
            OnPropertyChanged(nameof(Columns));
            OnPropertyChanged(nameof(Rows));
            OnPropertyChanged(nameof(Tiles));
            OnPropertyChanged(nameof(HasAcquiredTiles));
            if (raiseResized)
            {
                Resized?.Invoke(this, new TileLayerResizedEventArgs(columns, rows));
            }
        }

        /// <summary>Takes over the grid size and centre of a resized copy.</summary>
        public override void Resize(IDragLayer resizedLayer, bool left, bool top, bool raiseResized, PerseusProject project)
        {
            var resized = (TileLayer)resizedLayer;
            Resize(resized.Origin, resized.Columns, resized.Rows, left, top, raiseResized, project);
        }

        /// <summary>A new tile set (new Guid and folder) with the same grid, settings, channels and tile images.</summary>
        public override IDragLayer Copy()
        {
            var copy = new TileLayer(Columns, Rows)
            {
                TileHfw = TileHfw,
                ScanResolution = ScanResolution,
                OverlapHorizontal = OverlapHorizontal,
                OverlapVertical = OverlapVertical,
                Planes = Planes,
                FirstPlaneIndex = FirstPlaneIndex,
                TimeFrames = TimeFrames,
                FirstPlaneDistance = FirstPlaneDistance,
                PlaneSpacing = PlaneSpacing,
                PlanesUnaligned = PlanesUnaligned,
                DisplayPlane = DisplayPlane,
                ReferencePlane = ReferencePlane,
                ReferenceChannelIndex = ReferenceChannelIndex,
                AutoCBCorrection = AutoCBCorrection,
                ShowGridLines = ShowGridLines,
                IsGeneratedLayer = IsGeneratedLayer,
                MaskShape = MaskShape,
                maskPolygon = maskPolygon
            };
            CopyChannelsTo(copy);
            foreach (TileData tile in AllTiles)
            {
                copy.Tiles[tile.Column, tile.Row] = tile.CopyFor(copy);
                copy.Tiles[tile.Column, tile.Row].PropertyChanged += copy.Tile_PropertyChanged;
            }
            return copy;
        }

        internal void OnTileImageChanged(TileData tile, int channel, int plane, string oldFilename, string newFilename)
        {
            if (!SuspendTileUpdates)
            {
                TileImageChanged?.Invoke(this, new TileImageChangedEventArgs(tile.Row, tile.Column, channel, plane, oldFilename, newFilename));
            }
        }

        private TileData CreateTile(int column, int row)
        {
            var tile = new TileData(this, column, row);
            tile.PropertyChanged += Tile_PropertyChanged;
            return tile;
        }

        private void Tile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var tile = (TileData)sender;
            if (e.PropertyName == nameof(TileData.Acquired))
            {
                OnPropertyChanged(nameof(HasAcquiredTiles));
                OnPropertyChanged(nameof(AllTilesAreAcquired));
                OnPropertyChanged(nameof(AcquisitionProgress));
            }
            else if (e.PropertyName == nameof(TileData.RegistrationDetails))
            {
                OnPropertyChanged(nameof(RegistrationProgress));
            }
            if (tile.IsSelected && e.PropertyName != nameof(TileData.IsSelected))
            {
                SelectedTilePropertyChanged?.Invoke(this, new TilePropertyChangedEventArgs(tile, e.PropertyName));
            }
        }

        private static bool IsRectangle(Point[] corners)
        {
            // A quadrilateral is a rectangle when its diagonals have the same midpoint and the same length.
            Vector diagonal1 = corners[2] - corners[0];
            Vector diagonal2 = corners[3] - corners[1];
            Point middle1 = corners[0] + diagonal1 / 2;
            Point middle2 = corners[1] + diagonal2 / 2;
            double tolerance = 1e-9 * Math.Max(diagonal1.Length, 1e-12);
            return (middle1 - middle2).Length <= tolerance && Math.Abs(diagonal1.Length - diagonal2.Length) <= tolerance;
        }

        /// <summary>Whether the ellipse of these half axes around the centre meets the area: the area's point nearest the centre lies in it.</summary>
        private static bool EllipseMeets(double halfWidth, double halfHeight, Rect area)
        {
            double x = Math.Max(area.Left, Math.Min(0, area.Right)) / halfWidth;
            double y = Math.Max(area.Top, Math.Min(0, area.Bottom)) / halfHeight;
            return x * x + y * y <= 1;
        }

        /// <summary>Whether the polygon meets the area: one of its edges passes through the area, or the area lies inside it.</summary>
        private static bool PolygonMeets(Point[] polygon, Rect area)
        {
            bool centreInside = false;
            var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                if (SegmentMeets(polygon[j], polygon[i], area))
                {
                    return true;
                }
                if ((polygon[i].Y > centre.Y) != (polygon[j].Y > centre.Y)
                    && centre.X < polygon[i].X + (centre.Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) / (polygon[j].Y - polygon[i].Y))
                {
                    centreInside = !centreInside;
                }
            }
            return centreInside;
        }

        /// <summary>Whether the segment from start to end meets the area (the segment clipped to the area is not empty).</summary>
        private static bool SegmentMeets(Point start, Point end, Rect area)
        {
            Vector direction = end - start;
            double[] toward = { -direction.X, direction.X, -direction.Y, direction.Y };
            double[] room = { start.X - area.Left, area.Right - start.X, start.Y - area.Top, area.Bottom - start.Y };
            double enter = 0;
            double leave = 1;
            for (int side = 0; side < 4; side++)
            {
                if (toward[side] == 0)
                {
                    if (room[side] < 0)
                    {
                        return false;
                    }
                }
                else if (toward[side] < 0)
                {
                    enter = Math.Max(enter, room[side] / toward[side]);
                }
                else
                {
                    leave = Math.Min(leave, room[side] / toward[side]);
                }
            }
            return enter <= leave;
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}

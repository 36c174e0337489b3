/*
 * Renders the selected area of the project, with its viewer rotation, into a grid of fixed-size
 * tiles that together cover a target image, drawing one tile at a time off screen. The constructor
 * works out the grid size from the target and tile sizes. RunInternal, called directly or through
 * RunOnCurrentThread, walks the grid row by row: for each tile it builds a shifted viewport, draws
 * with a fresh DrawingLayer into one shared bitmap, then raises TileEnumerated and a progress
 * update. Errors and cancellation end the run and are stored in Exception rather than thrown.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using Maps.UI.ViewModels;
using Maps.Plugins.Services;
using Maps.UI.Views;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Various;
using Maps.UI.Views.ViewerControlComponents;

namespace Maps.UI.Views
{
    /// <summary>
    /// Utilizes the DrawingLayer to Render the project data sequentially at a large size
    /// to generate a selectable grid of tiles for selecting area based stitchinng with free rotation
    /// </summary>
    public class AreaSelectionEnumerator : BackgroundProcess
    {
        private readonly Dispatcher uiDispatcher;
        private readonly IServiceContainer serviceContainer;
        private readonly IPluginContainer pluginContainer;
        private readonly IList<ILayer> data;
        private readonly PerseusProject projectData;
        private readonly IImagePyramidProvider pyramidProvider;
        /// <summary>
        /// The selected region; its size, derotated location and viewer rotation set the scale,
        /// translation and rotation of every tile's viewport.
        /// </summary>
        private readonly AreaSelectionEventArgs area;
        private readonly Rendario.Types.Angle stageR;
        private readonly Size targetImageSize;
        private readonly Size tileImageSize;
        private readonly DrawingLayer drawingLayer;
        /// <summary>
        /// The precise counts keep the fractional part, so the area divides exactly into per-tile
        /// spans. The integer counts round up, so a partly covered last row or column still gets a
        /// tile.
        /// </summary>
        private int numRows, numCols;
        private double preciseNumRows, preciseNumCols;
        private int numAllTiles = 0;
        private bool hideScaleBar;

        public bool HideScaleBar
        {
            get { return hideScaleBar; }
            set
            {
                if (hideScaleBar != value)
                {
                    hideScaleBar = value;
                }
            }
        }

        public AreaSelectionEnumerator
            (Dispatcher uiDispatcher
            , IServiceContainer serviceContainer
            , IPluginContainer pluginContainer
            , IList<ILayer> data
            , PerseusProject projectData
            , IImagePyramidProvider pyramidProvider
            , AreaSelectionEventArgs area
            , Rendario.Types.Angle stageR
            , DrawingLayer drawingLayer
            , Size targetImageSize, Size tileImageSize) : base(true)
        {
            this.uiDispatcher = uiDispatcher;
            this.serviceContainer = serviceContainer;
            this.pluginContainer = pluginContainer;
            this.data = data;
            this.projectData = projectData;
            this.pyramidProvider = pyramidProvider;
            this.drawingLayer = drawingLayer;
            this.area = area;
            this.stageR = stageR;
            this.targetImageSize = targetImageSize;
            this.tileImageSize = tileImageSize;

            // Example: a 1000x600 target with 256x256 tiles gives 3.906 columns and 2.34 rows,
            // rounded up to 4 and 3, so 12 tiles; the last column and last row reach past the
            // target's edge.
            preciseNumRows = (double)targetImageSize.Height / tileImageSize.Height;
            numRows = (int)Math.Ceiling(preciseNumRows);
            preciseNumCols = (double)targetImageSize.Width / tileImageSize.Width;
            numCols = (int)Math.Ceiling(preciseNumCols);

            numAllTiles = numRows * numCols;
        }

        private void UpdateProgress(int tileNumber)
        {
            // Guards the division when the grid is empty; with 12 tiles, the 6th tile reports 50%.
            if (numAllTiles > 0)
            {
                OnProgressChanged(100.0f * tileNumber / numAllTiles);
            }
        }

        /// <summary>
        /// Runs the enumeration synchronously on the caller's thread; failures do not propagate but
        /// end up in Exception.
        /// </summary>
        public void RunOnCurrentThread()
        {
            RunInternal();
        }

        protected override void RunInternal()
        {
            numAllTiles = numRows * numCols;
            int index = 0;
            // One bitmap is reused for every tile and disposed when the run ends, so
            // TileEnumerated handlers must copy its pixels before returning.
            using (Bitmap destinationTileBitmap = new Bitmap(tileImageSize.Width, tileImageSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                try
                {
                    using (Graphics tileGraphics = Graphics.FromImage(destinationTileBitmap))
                    {
                        // The per-tile span in area units times the scale equals the tile size in
                        // target pixels, so each step of col or row shifts the view by exactly one
                        // tile width or height.
                        double preciseWidthInViewerDevicePixelsPerTile = area.Size.Width.RawValue / preciseNumCols;
                        double preciseHeightInViewerDevicePixelsPerTile = area.Size.Height.RawValue / preciseNumRows;

                        // Target pixels per area unit; an area 500 wide drawn into a 1000-pixel
                        // target gives scaleX 2.
                        double scaleX = (double)targetImageSize.Width / area.Size.Width.RawValue;
                        double scaleY = (double)targetImageSize.Height / area.Size.Height.RawValue;

                        // Translation of the whole target image in target pixels, derived from the
                        // area's derotated location and half its size; tile (0,0) uses it
                        // unchanged.
                        double originalCenterX = -(area.DerotatedLocation.X - area.Size.Width.RawValue / 2) * scaleX;
                        double originalCenterY = (area.DerotatedLocation.Y + area.Size.Height.RawValue / 2) * scaleY;

                        for (int row = 0; row < numRows; row++)
                        {
                            for (int col = 0; col < numCols; col++)
                            {
                                // Similar to a regular OnLoad, create a ViewPortTransform
                                // to generate the correct size content, 
                                double viewCenterX = originalCenterX - col * (preciseWidthInViewerDevicePixelsPerTile) * scaleX;
                                double viewCenterY = originalCenterY - row * (preciseHeightInViewerDevicePixelsPerTile) * scaleY;

                                // The rotation is prepended so it acts on input points before the
                                // scale and the per-tile translation.
                                var newMatrix = new Matrix(scaleX, 0, 0, scaleY, viewCenterX, viewCenterY);
                                newMatrix.RotatePrepend(area.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
                                var fakeViewport = new ViewportTransform(newMatrix);
                                fakeViewport.StageR = stageR;

                                // The per-tile viewport gives the stage resolution that is written
                                // into the bitmap's DPI metadata.
                                PointF stageDpiPointF = ViewerControl.ConvertViewToStageDpi(targetImageSize, fakeViewport);
                                destinationTileBitmap.SetResolution(stageDpiPointF.X, stageDpiPointF.Y);

                                // A second viewport with the unshifted translation describes the
                                // whole target image; the DrawingLayer receives both viewports.
                                newMatrix = new Matrix(scaleX, 0, 0, scaleY, originalCenterX, originalCenterY);
                                newMatrix.RotatePrepend(area.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
                                var mainViewport = new ViewportTransform(newMatrix);
                                mainViewport.StageR = stageR;

                                // Clearing is needed because the shared bitmap still holds the
                                // previous tile.
                                tileGraphics.Clear(System.Drawing.Color.Black);

                                // A new layer is created per tile and disposed after drawing; it
                                // shadows the drawingLayer field, which is read here only for its
                                // annotation flags.
                                using (DrawingLayer drawingLayer = new DrawingLayer(uiDispatcher, serviceContainer, fakeViewport, mainViewport))
                                {
                                    // Initialize the DrawingLayer to allow for the main Paint function to process
                                    drawingLayer.Initialize(pluginContainer);
                                    drawingLayer.HideScaleBar = HideScaleBar;
                                    drawingLayer.HideStage = true;

                                    // Shifting the client rectangle by minus the tile's pixel
                                    // offset makes the 0,0-based tile rectangle show this tile's
                                    // part of the full target-size image.
                                    drawingLayer.WholeClientRect = new Rectangle(new Point(-col * tileImageSize.Width, -row * tileImageSize.Height), targetImageSize);
                                    drawingLayer.OfflineDrawing = true;
                                    drawingLayer.HideAllAnnotations = this.drawingLayer.HideAllAnnotations;
                                    drawingLayer.ShowLayerAnnotations = this.drawingLayer.ShowLayerAnnotations;
                                    drawingLayer.ShowAnnotationsOnTop = this.drawingLayer.ShowAnnotationsOnTop;
                                    drawingLayer.Data = data;
                                    drawingLayer.ProjectData = projectData;
                                    drawingLayer.ImagePyramidProvider = pyramidProvider;

                                    var tileRectangle = new Rectangle(0, 0, tileImageSize.Width, tileImageSize.Height);

                                    drawingLayer.DrawNoDispose(null, tileGraphics, tileRectangle, tileRectangle);
                                }

                                // PixelX and PixelY are the tile's top-left corner in the target
                                // image; row 1, col 2 with 256-pixel tiles is at 512,256.
                                OnTileEnumerated(new AreaSelectionTile(col * tileImageSize.Width, row * tileImageSize.Height, destinationTileBitmap));

                                UpdateProgress(++index);
                                // Cancellation is checked only after a tile finishes; throwing
                                // sends it through the catch below, so a cancelled run is logged
                                // and stored in Exception like any failure.
                                if (Cancelled) throw new Exception("Cancelled by user.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception thrown during AreaSelection enumeration", ex);
                    Exception = ex;
                }
            }
        }

        // Fire and forget
        public event EventHandler<AreaSelectionTileEventArgs> TileEnumerated;
        /// <summary>
        /// Handlers run synchronously on the thread running the enumeration, before the next tile
        /// is drawn.
        /// </summary>
        private void OnTileEnumerated(AreaSelectionTile tile)
        {
            TileEnumerated?.Invoke(this, new AreaSelectionTileEventArgs(tile));
        }
    }

    /// <summary>
    /// Holds one rendered tile's position in the target image and its pixels; the bitmap is the
    /// enumerator's shared one.
    /// </summary>
    public class AreaSelectionTile
    {
        public AreaSelectionTile(int pixelX, int pixelY, Bitmap bitmap)
        {
            PixelX = pixelX;
            PixelY = pixelY;
            Bitmap = bitmap;
        }

        public int PixelX { get; private set; }
        public int PixelY { get; private set; }
        public Bitmap Bitmap { get; private set; }
    }

    public class AreaSelectionTileEventArgs : EventArgs
    {
        public AreaSelectionTileEventArgs(AreaSelectionTile tile)
        {
            Tile = tile;
        }

        public AreaSelectionTile Tile { get; private set; }
    }

}

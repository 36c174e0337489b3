using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using ISelectionModeToggle = Maps.Plugins.Interfaces.Services.ISelectionModeToggle;
using Point = System.Drawing.Point;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// This carries a WPF media matrix as event data.
    /// </summary>
    public class MediaMatrixEventArgs : EventArgs
    {
        public System.Windows.Media.Matrix Matrix { get; private set; }

        public MediaMatrixEventArgs(System.Windows.Media.Matrix matrix)
        {
            this.Matrix = matrix;
        }
    }

    /// <summary>
    /// This input layer turns mouse presses, moves and releases on the map into tile selections on
    /// ActiveTileLayer. Single clicks are delayed so that a double click can cancel them.
    /// </summary>
    public class TileSelector : Rendario.Imaging.DisplayClient.InputLayer
    {
        #region Fields

        private ISelectionModeToggle selectionModeToggle;

        private readonly ViewportTransform viewportTransform;

        // This variable is set to the enabling/disabling state of the selection on first contact with a tile.
        // It controls the selection/unselection of tiles as drag provides input for more tiles.
        // Only used for multi-select.
        private bool? multiSelectDragEnabling;

        // This variable is set to the last selected tile when the mouse is released
        // It is used to determine the start tile for a range select
        private TileData lastSelectedTile;

        private Point lastSelectClickPoint;

        private DateTime lastSelectClickTime;

        // The user has clicked on the map with the range select function mouse button
        private bool rangeSelectClickSet;

        // The user has clicked on the map with the single select function mouse button
        private bool singleSelectClickSet;

        #endregion

        private ISelectionModeToggle SelectionModeToggle
        {
            // The service is looked up lazily on first use and then cached.
            get { return selectionModeToggle ?? (selectionModeToggle = MapsServices.GetService<ISelectionModeToggle>()); }
        }

        /// <summary>
        /// Selection functions, as immutable object references.  We compare with index numbers.
        /// Add new selectors to the end of the set.
        /// </summary>
        public enum SelectionFunction
        {
            /// <summary>
            /// unselect all other tiles, select this tile.
            /// </summary>
            Single,
            
            /// <summary>
            /// if tile is selected unselect it, else, select it.
            /// </summary>
            Multi, 

            /// <summary> 
            /// Unselect all tiles not in an exact rectangle between the last tile selected and this tile
            /// </summary>
            Range,

            /// <summary>
            /// unselect all other tiles, select this tile IF tile was not already selected. if tile is selected unselect it.
            /// </summary>
            SingleSecondary,

            /// <summary>
            /// if tile is selected unselect it, else, select it.
            /// </summary>
            MultiSecondary,

            /// <summary>
            /// Select all tiles not in an exact rectangle between the last tile selected and this tile
            /// </summary>
            RangeSecondary
        }

        public EventHandler<Point> MouseClickDown { get; set; }

        public EventHandler<Point> MouseClickUp { get; set; }

        public TileSelector(ViewportTransform viewportTransform)
        {
            this.viewportTransform = viewportTransform;
            this.rangeSelectClickSet = false;
        }

        private TileLayer activeTileLayer;

        public TileLayer ActiveTileLayer
        {
            get { return this.activeTileLayer; }
            set
            {
                // The anchor tile belongs to the old layer, so it is cleared together with any
                // pending range click.
                if (this.activeTileLayer != value)
                {
                    this.lastSelectedTile = null;
                    this.rangeSelectClickSet = false;
                    this.activeTileLayer = value;
                }
            }
        }

        /// <summary>
        /// Don't use layers in this list to hit-test against.
        /// </summary>
        public System.Collections.Generic.IList<ILayer> IgnoredLayers { get; set; }

        /// <summary>
        /// If true, the TileSelector will ignore whether or not a tile layer is visible.
        /// </summary>
        public bool IgnoreLayerVisibility { get; set; }

        public override bool MouseDown(Rendario.Imaging.DisplayClient.ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // A new press ends any double click, so its flag cannot cancel this click's select.
            this.doubleClicked = false;
            this.lastSelectClickPoint = point;
            this.lastSelectClickTime = DateTime.Now;
            this.OnMouseDown(point);
            this.currentSelectionFct = index;
            // index is taken as the enum ordinal, so the enum members must keep their order. Any
            // index outside the known members falls to the default case.
            SelectionFunction selectionFunction = (SelectionFunction)index;
            switch (selectionFunction)
            {
                case SelectionFunction.SingleSecondary:
                    // Clearing the drag direction makes Select treat this as a fresh click rather
                    // than a continuation of a drag.
                    this.multiSelectDragEnabling = null;
                    Select(point, selectionFunction);
                    return false;

                // Nothing is selected on press here. The first MouseMoved calls Select, which
                // picks the drag direction from that tile.
                case SelectionFunction.MultiSecondary:
                    this.multiSelectDragEnabling = null;
                    return false;

                case SelectionFunction.Single:
                case SelectionFunction.Multi:
                    //Mark the layer selection state is unknown...we don't know if we are clicking or dragging yet.
                    rangeSelectClickSet = false;
                    singleSelectClickSet = false;

                    // Without an active layer the press is never marked as a click, so the release
                    // selects nothing.
                    if (this.ActiveTileLayer != null)
                    {
                        // By doing the hit test here at the mouse down event, it is much faster.
                        var hitTestResult = DragHandler.HitTestLayer(this.ActiveTileLayer, point, this.viewportTransform);
                        singleSelectClickSet = hitTestResult.InsideLayer;
                    }
                    // The result is true only when the press landed inside the active layer.
                    return singleSelectClickSet;

                case SelectionFunction.Range:
                case SelectionFunction.RangeSecondary:
                    // Mark the layer selection state as a range selection state
                    this.rangeSelectClickSet = true;
                    return true;

                default:
                    this.currentSelectionFct = -1;
                    rangeSelectClickSet = false;
                    return false;
            }
        }

        private void DelaySelect(Action selectionAction)
        {
            try
            {
                // This 200 ms wait is the window in which a double click can cancel the pending
                // select.
                System.Threading.Thread.Sleep(200);
                // If DoubleClicked() was called within the 200 ms wait, this click is dropped. The
                // selection itself is marshalled back to the UI dispatcher because it changes
                // layer state.
                if (!doubleClicked)
                {
                    Application.Current.Dispatcher.Invoke(selectionAction);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught because this runs on a worker task where they would
                // otherwise go unobserved.
                Log.Error("Error occurred when checking double click event. Message: " + ex.Message, ex);
            }
        }

        public override void MouseMoved(Rendario.Imaging.DisplayClient.ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // If the function has been cancelled, but the user keeps the mouse button down.  Keep going.
            if (this.currentSelectionFct != index)
            {
                return;
            }

            // If a Select handles the mouse move, don't keep any hit test information.  We are clearly are dragging,
            // not clicking.
            switch ((SelectionFunction)index)
            {
                case SelectionFunction.Single:
                case SelectionFunction.SingleSecondary:
                    // Any movement turns a single-select press into a drag, which cancels the
                    // pending click so that nothing is selected on release.
                    this.rangeSelectClickSet = false;
                    this.singleSelectClickSet = false;
                    break;

                case SelectionFunction.Multi:
                case SelectionFunction.MultiSecondary:
                    this.rangeSelectClickSet = false;
                    this.singleSelectClickSet = false;
                    // Each move applies the multi-select to the tile under the cursor, which is
                    // how drag-select covers several tiles.
                    this.Select(point, (SelectionFunction)index);
                    break;

                case SelectionFunction.Range:
                case SelectionFunction.RangeSecondary:
                    this.rangeSelectClickSet = false;
                    break;

                default:
                    this.rangeSelectClickSet = false;
                    break;
            }
        }

        /// <summary>
        /// This is written on the UI thread by DoubleClicked() and read on the worker thread in
        /// DelaySelect, hence volatile.
        /// </summary>
        private volatile bool doubleClicked;

        private int currentSelectionFct;

        public override void MouseUp(Rendario.Imaging.DisplayClient.ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            DateTime now = DateTime.Now;
            TimeSpan span = now.Subtract(lastSelectClickTime);
            int selFunction = this.currentSelectionFct;

            // If we started a tile selection, but didn't move the mouse...
            // we clicked and should execute a select.
            if (this.singleSelectClickSet || this.rangeSelectClickSet)
            {
                // Only a press released within half a second counts as a click. A longer press
                // that never moved selects nothing.
                if (span.TotalSeconds < 0.5)
                {
                    // Delay the select so that the DoubleClick handler has a chance to set doubleClicked
                    System.Threading.Tasks.Task.Factory.StartNew(() => DelaySelect(() =>
                    {
                        Select(lastSelectClickPoint, (SelectionFunction)selFunction);
                        this.multiSelectDragEnabling = null;
                    }));
                }
                this.singleSelectClickSet = false;
                this.rangeSelectClickSet = false;
            }

            this.multiSelectDragEnabling = null;
            // This prevents a stale press time from passing the half-second check on a later
            // release.
            lastSelectClickTime = DateTime.MinValue;
            this.currentSelectionFct = -1;
            this.OnMouseUp(point);
        }

        private void OnMouseDown(Point point)
        {
            if (MouseClickDown != null)
            {
                MouseClickDown(this, point);
            }
        }

        private void OnMouseUp(Point point)
        {
            if (MouseClickUp != null)
            {
                MouseClickUp(this, point);
            }
        }

        public void DoubleClicked()
        {
            this.doubleClicked = true;
        }

        /// <summary>
        /// Select applies the given function to the tile under point. It returns false when nothing
        /// handled the input: no eligible layer, all tiles already selected, no tile hit, or a
        /// SingleSecondary click on a selected tile.
        /// </summary>
        private bool Select(Point point, SelectionFunction function)
        {
            bool SELECTION_EVENT_HANDLED = true;
            var hitTestResult = HitTestResults.Empty;
            if (this.ActiveTileLayer != null
                && (this.IgnoreLayerVisibility || this.ActiveTileLayer.Visible)
                && (this.IgnoredLayers == null || !this.IgnoredLayers.Contains(this.ActiveTileLayer))
                && this.SelectionModeToggle.SelectionMode != SelectionMode.AllTilesSelected)
            {
                // See if the mouse point is within a tile layer
                hitTestResult = DragHandler.HitTestLayer(this.ActiveTileLayer, point, this.viewportTransform);

                // A sub region drawn over the layer takes the input. True is returned without
                // changing any selection.
                if (hitTestResult.OverLayerSubRegion)
                {
                    // If the hit-test found a sub region on top (OverLayerBounds is true), we specifically
                    // want to make ourselves transparent to the input.
                    return true;
                }
                // A hit on a layer edge is excluded, so only presses inside the tile area count.
                // Only the first hit tile is used.
                if (hitTestResult.InsideLayer && hitTestResult.Edge == Rendario.Imaging.DisplayClient.EdgeMode.None && hitTestResult.HitTiles.Count > 0)
                {
                    var tile = this.ActiveTileLayer.Tiles[hitTestResult.HitTiles[0].Column, hitTestResult.HitTiles[0].Row];

                    // During a drag, the first tile touched fixes the direction. Every later tile
                    // is forced selected or forced unselected to match, rather than toggled.
                    if (this.multiSelectDragEnabling != null)
                    {
                        if (this.multiSelectDragEnabling.Value)
                        {
                            this.ActiveTileLayer.SelectTile(tile);
                        }
                        else
                        {
                            this.ActiveTileLayer.UnselectTile(tile);
                        }
                        if (tile.IsSelected)
                        {
                            this.lastSelectedTile = tile;
                        }
                        else
                        {
                            this.lastSelectedTile = null;
                        }
                    }
                    else if (function == SelectionFunction.SingleSecondary)
                    {
                        if (tile.IsSelected)
                        {
                            // A click on an already selected tile is reported as unhandled and
                            // changes nothing here.
                            SELECTION_EVENT_HANDLED = false; // Allow palette to handle it instead since its same as a MultiSecondary (Alt.)
                        }
                        else
                        {
                            this.ActiveTileLayer.SetSingleSelectedTile(tile);
                            this.lastSelectedTile = tile;
                        }
                    }
                    else if (function == SelectionFunction.Single)
                    {
                        this.ActiveTileLayer.SetSingleSelectedTile(tile);
                        this.lastSelectedTile = tile;
                    }
                    else if (function == SelectionFunction.Range
                             || function == SelectionFunction.RangeSecondary)
                    {
                        // If there is no previously selected tile the event is blocked and not used
                        if (this.lastSelectedTile != null)
                        {
                            int startCol;
                            int endCol;
                            int startRow;
                            int endRow;

                            // Determine the block that we need to select
                            if ((this.lastSelectedTile.Row < tile.Row)
                                || ((this.lastSelectedTile.Row == tile.Row) && (this.lastSelectedTile.Column < tile.Column)))
                            {
                                startCol = this.lastSelectedTile.Column;
                                startRow = this.lastSelectedTile.Row;
                                endCol = tile.Column;
                                endRow = tile.Row;
                            }
                            else
                            {
                                startCol = tile.Column;
                                startRow = tile.Row;
                                endCol = this.lastSelectedTile.Column;
                                endRow = this.lastSelectedTile.Row;
                            }

                            var tilesToChange = new System.Collections.Generic.List<TileData>();
                            // This collects a reading-order run rather than a rectangle. Inner
                            // rows span the full width, the first row starts at startCol and the
                            // last row ends at endCol. In the example above that gives row 1 cols
                            // 5..last, row 2 all columns, and row 3 cols 0..2.
                            for (int row = startRow; row <= endRow; row++)
                            {
                                var startSelectionRow = (row == startRow) ? startCol : 0;
                                var endSelectionRow = (row == endRow) ? endCol
                                                          : this.ActiveTileLayer.Tiles.GetLength(0) - 1;
                                for (int col = startSelectionRow; col <= endSelectionRow; col++)
                                {
                                    tilesToChange.Add(this.ActiveTileLayer.Tiles[col, row]);
                                }
                            }

                            // Select the range
                            this.ActiveTileLayer.SelectTiles(tilesToChange);
                        }
                    }
                    else
                    {
                        // This is the first tile of a multi-select press, and its prior state
                        // decides the drag direction. An unselected tile makes the drag select,
                        // and a selected one makes it unselect.
                        this.multiSelectDragEnabling = !tile.IsSelected;
                        if (this.multiSelectDragEnabling.Value)
                        {
                            this.ActiveTileLayer.SelectTile(tile);
                        }
                        else
                        {
                            this.ActiveTileLayer.UnselectTile(tile);
                        }
                        if (tile.IsSelected)
                        {
                            this.lastSelectedTile = tile;
                        }
                        else
                        {
                            this.lastSelectedTile = null;
                        }
                    }
                }
                else
                {
                    SELECTION_EVENT_HANDLED = false;
                }
            }
            else
            {
                SELECTION_EVENT_HANDLED = false;
            }

            // When the event was not handled, currentSelectionFct becomes -1, and MouseMoved then
            // ignores the rest of this press.
            this.currentSelectionFct = SELECTION_EVENT_HANDLED ? (int)function : -1;
            return SELECTION_EVENT_HANDLED;
        }
    }
}

/*
 * Turns mouse clicks on a viewport into layer-selection events. MouseDown records which button was
 * pressed, when, and which layer lies under the pointer, scanning the layer list topmost first and
 * descending into groups. MouseUp treats a release within half a second of its press as a click.
 * It hands the pick to a background task that waits 200 ms and then raises LayerSelected on the UI
 * thread, unless DoubleClicked has been called meanwhile. The pressed button, press time, picked
 * layer and double-click flag are fields shared between these calls, so each release works on the
 * state its press left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.LayerSelection;
using Point = System.Drawing.Point;

namespace Maps.UI.Views.ViewerControlComponents
{
    public class LayerSelector : InputLayer
    {
        /// <summary>
        /// Assigns functionality to particular mouse button click.
        /// </summary>
        public enum SelectionFunction
        {
            Single = 0, // Left click - single selection
            Multi = 1 // Right click - multi selection
        }
        private readonly ViewportTransform viewportTransform;

        public event EventHandler<ItemSelectArgs> LayerSelected;

        public bool LayerSelectionEnabled { get; set; }

        public IList<ILayer> AllLayers { get; set; }

        public IList<ILayer> IgnoredLayers { get; set; }
        
        public ILayer ActiveLayer { get; set; }
        
        /// <summary>
        /// Maps a button index (0 or 1) to a key that must be held for that button to pick. A
        /// button with no entry picks without any key.
        /// </summary>
        public Dictionary<int,Key> InputViewerKeys { get; private set; }

        public LayerSelector(ViewportTransform viewTransform)
        {
            this.viewportTransform = viewTransform;
            InputViewerKeys = new Dictionary<int, Key>();
        }

        /// <summary>
        /// Button index of the press in progress, or -1 after a release, so a release with no
        /// matching press schedules nothing.
        /// </summary>
        private int currentSelectionFct;
        private DateTime lastClickTime;
        private bool doubleClicked;
        /// <summary>
        /// Layer found under the pointer at press time. It is kept even when MouseDown returns
        /// false, and MouseUp passes it on, null included.
        /// </summary>
        ILayer selectingLayer;
        /// <summary>
        /// Runs upon mouse button pressed on target viewport
        /// </summary>
        /// <param name="mgr"></param>
        /// <param name="client"></param>
        /// <param name="point"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public override bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // A new press ends any double click, so its flag cannot cancel this click's pick.
            doubleClicked = false;
            if(!LayerSelectionEnabled)
            {
                return false;
            }
        
            // Cleared so that a press failing the key check leaves no layer from an earlier press
            // for MouseUp.
            this.selectingLayer = null;

            currentSelectionFct = index; // 0 is left, 1 is right.
            lastClickTime = DateTime.Now;

            // Only indices 0 and 1 can pick; any other button returns false with nothing
            // hit-tested.
            switch (currentSelectionFct)
            { 
                case (int)SelectionFunction.Single:
                case (int)SelectionFunction.Multi:
                    {
                        if(!InputViewerKeys.ContainsKey(currentSelectionFct) || Keyboard.IsKeyDown(this.InputViewerKeys[currentSelectionFct]))
                        {
                            if (this.TryGetHitLayer(point, out selectingLayer))
                            {
                                if(!InputViewerKeys.ContainsKey(currentSelectionFct) || Keyboard.IsKeyDown(this.InputViewerKeys[currentSelectionFct]))
                                {
                                    // Returns true only for a hit on a layer other than
                                    // ActiveLayer. A miss (null) or the active layer returns
                                    // false, though selectingLayer still holds the result for
                                    // MouseUp.
                                    if (selectingLayer != null && selectingLayer != ActiveLayer)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }

                        return false;
                    }
            }
            return false;
        }

        public override void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            var layerFct = currentSelectionFct; // temp value stored to ensure it is not reset
            currentSelectionFct = -1; // no function is set

            var nowAt = DateTime.Now;
            var deltaTime = nowAt.Subtract(lastClickTime);

            switch(layerFct)
            {
                case (int)SelectionFunction.Single:
                case (int)SelectionFunction.Multi:
                    // A release more than 500 ms after the press counts as a hold, not a click.
                    // For example, a press at 0.0 s and a release at 0.3 s schedules a pick, but a
                    // release at 0.6 s does not.
                    if (deltaTime.TotalSeconds < 0.500)
                    {
                        var layerToSelect = selectingLayer;
                        // The layer and button are copied into locals, so the field resets below
                        // and later presses do not change the delayed action. The right button
                        // (Multi) selects in add mode.
                        Task.Factory.StartNew(() => this.DelaySelect(() => this.SelectLayer(layerToSelect, layerFct == (int) SelectionFunction.Multi)));
                    }
                    break;
                default: break;
            }

            lastClickTime = DateTime.MinValue;
            this.selectingLayer = null;
        }

        private void DelaySelect(Action selectionAction)
        {
            try
            {
                // The 200 ms wait lets DoubleClicked set the flag in time to cancel this pick. The
                // flag stays set until the next press, so it cancels the picks of both releases.
                Thread.Sleep(200);

                if (!doubleClicked)
                {
                    // The sleep runs on a worker thread, so the selection is marshalled to the UI
                    // dispatcher and LayerSelected handlers run there.
                    Application.Current.Dispatcher.Invoke(selectionAction);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the handlers, is logged and swallowed so it
                // does not escape the background task.
                Log.Error("Error occurred when checking double click event. Message: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// If the viewport was double clicked we need to eveluate the state upon mouse up action - item selection will be cancelled.
        /// </summary>
        public void DoubleClicked()
        {
            doubleClicked = true;
        }

        private void SelectLayer(ILayer layer, bool addMode)
        {
            if (LayerSelected != null)
            {
                // addMode is passed as the third argument. The layer is null when the press hit
                // nothing.
                LayerSelected(this,
                    new ItemSelectArgs(layer, true, addMode, false, true, false));
            }
        }

        private bool TryGetHitLayer(Point point, out ILayer layerToSelect)
        {
            var singleHitFound = false;
            layerToSelect = null;
            // res is not computed from the point, so whether the first branch runs depends only on
            // HitTestResults.Empty.
            var res = HitTestResults.Empty;
            if (res.Edge != RectEdge.None || res.InsideLayer)
            {
                layerToSelect = ActiveLayer;
                return layerToSelect != null;
            }
            else if(ActiveLayer is ILayerWithSelectableSubRegion && DragHandler.HitTestLayer(ActiveLayer as IVisibleLayer, point, viewportTransform).OverLayerSubRegion)
            {
                layerToSelect = ActiveLayer;
                return true;
            }

            if (this.LayerSelectionEnabled && this.AllLayers != null && res.Edge == RectEdge.None && !res.InsideLayer)
            {
                // AllLayers is walked from the last entry to the first, so later entries are
                // treated as lying on top, and the first hit ends the scan.
                for (var i = AllLayers.Count - 1; i > -1; i--)
                {
                    var layer = AllLayers[i];
                    if (TestHit(point, layer, out layerToSelect))
                    {
                        singleHitFound = true;
                        break; // array is reversed -> single selection could cancel multi-selection procedures
                    }
                }
            }
            // A miss still returns true with a null layer. The method returns false only when the
            // first branch runs while ActiveLayer is null.
            if (!singleHitFound)
            {
                layerToSelect = null;
                singleHitFound = true;
            }
            
            return singleHitFound;
        }

        private bool TestHit(Point point, ILayer layer, out ILayer layerToSelect)
        {
            layerToSelect = null;

            var lg = layer as ILayerGroup;
            if (lg != null)
            {
                // Hidden groups and GridSquaresLayer groups are skipped entirely: their children
                // are not searched, and the group itself then fails HitTestILayer.
                if (lg.Visible && !(lg is GridSquaresLayer))
                {
                    for (var i = lg.Layers.Count - 1; i > -1; i--) // iterate from the uppest
                    {
                        var l = lg.Layers[i];
                        if(TestHit(point, l, out layerToSelect))
                        {
                            return true;
                        }
                    }
                }
            }

            // have to always select group first so go through the items first and select the child eventually
            if (HitTestILayer(point, layer))
            {
                // Children are tested before their group, so a hit child is returned, and the
                // group is picked only where none of its children is hit.
                layerToSelect = layer;
                return layerToSelect != null;
            }

            return layerToSelect != null;
        }

        private bool HitTestILayer(Point point, ILayer layer)
        {
            // Holder outlines, grid squares, hidden layers and layers that are not IVisibleLayer
            // never count as hits, and neither does any layer listed in IgnoredLayers.
            if (!(layer is HolderOutlineLayer) && !(layer is GridSquaresLayer) && layer.Visible && layer is IVisibleLayer)
            {
                if (this.IgnoredLayers == null || !this.IgnoredLayers.Contains(layer))
                {
                    var hitResult = DragHandler.HitTestLayer(layer as IVisibleLayer, point, viewportTransform);

                    // Being over a sub-region counts as a hit even when InsideLayer is false.
                    if (hitResult.OverLayerSubRegion)
                    {
                        return true;
                    }

                    return hitResult.InsideLayer;
                }
            }
            return false;
        }
    }
}

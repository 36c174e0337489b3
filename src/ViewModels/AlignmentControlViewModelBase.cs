/*
 * Shared alignment logic for viewer view models that align layers against the main viewer. Point
 * pairs are built from this viewer's alignment points and the main viewer's matching ones, then
 * turned into a matrix by TransformData.CreateMatrix. FixForAngle adjusts that matrix for the
 * layer's stage rotation, and the result is appended to, or merged into the last entry of, the
 * layer's TransformHistory. The axis swap and mirror helpers build their matrices directly in the
 * frame set by the current stage rotation minus the layer's own rotation. Every transform these
 * methods add is also recorded in cancelHistory, paired with its layer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Services;
using LayerGroup = Rendario.Applications.Perseus.Project.LayerGroup;

namespace Maps.UI.ViewModels
{
    public abstract class AlignmentControlViewModelBase : SingleLayerViewerViewModel
    {
        private readonly ViewerControlViewModel mainViewerViewModel;
        /// <summary>
        /// Each transform this class adds or re-applies is appended here with its layer, in the
        /// order made. The list is protected, so subclasses share it.
        /// </summary>
        protected List<KeyValuePair<IVisibleLayer, TransformData>> cancelHistory = new List<KeyValuePair<IVisibleLayer, TransformData>>();

        protected AlignmentControlViewModelBase(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
            : base(perseusApplication, mainViewModel)
        {
            // Kept so GetPointList can read the main viewer's alignment points as the targets.
            this.mainViewerViewModel = mainViewModel.ViewerControlViewModel;
        }

        /// <summary>
        /// Pairs each alignment point of this viewer (source) with the main viewer's point of the
        /// same number (target). Point 1 is always included. Point 3 is added only when both point
        /// 2 and point 3 are enabled, so the list holds 1, 2 or 3 mappings.
        /// </summary>
        protected IList<PointMapping> GetPointList()
        {
            Point p0s = this.AlignmentPoint1;
            Point p1s = this.AlignmentPoint2;
            Point p2s = this.AlignmentPoint3;
            Point p0t = this.mainViewerViewModel.AlignmentPoint1;
            Point p1t = this.mainViewerViewModel.AlignmentPoint2;
            Point p2t = this.mainViewerViewModel.AlignmentPoint3;
            IList<PointMapping> points = new List<PointMapping>();
            points.Add(new PointMapping(p0s, p0t));
            if (this.AlignmentPoint2Enabled)
            {
                points.Add(new PointMapping(p1s, p1t));
                if (this.AlignmentPoint3Enabled)
                {
                    points.Add(new PointMapping(p2s, p2t));
                }
            }
            return points;
        }

        /// <summary>
        /// Builds the matrix from the point pairs and hands it to the overridable AlignLayer.
        /// Without a description, one is made from the pair count: three pairs give "3 Point
        /// Alignment", and a null list counts as 0. Any exception is logged and rethrown with its
        /// original stack.
        /// </summary>
        protected void ApplyAlignmentToLayer(IVisibleLayer layer, IList<PointMapping> points,  string description)
        {
            try
            {
                Matrix transform = TransformData.CreateMatrix(points);
                int numPoints = 0;
                if (points != null)
                {
                    numPoints = points.Count;
                }
                AlignLayer(layer, transform, !string.IsNullOrEmpty(description) ? description : string.Format("{0} Point Alignment", numPoints), points);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in ApplyAlignmentToLayer", ex);
                throw;
            }
        }

        /// <summary>
        /// Same as ApplyAlignmentToLayer but goes through RealignLayer, which updates the layer's
        /// last history entry in place when the history is not empty.
        /// </summary>
        protected void ReapplyAlignmentToLayer(IVisibleLayer layer, IList<PointMapping> points, string description = null)
        {
            try
            {
                Matrix transform = TransformData.CreateMatrix(points);
                int numPoints = 0;
                if (points != null)
                {
                    numPoints = points.Count;
                }
                RealignLayer(layer, transform, !string.IsNullOrEmpty(description) ? description : string.Format("{0} Point Alignment", numPoints), points);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in ApplyAlignmentToLayer", ex);
                throw;
            }
        }

        /// <summary>
        /// The net angle is the current stage rotation minus the rotation the layer was captured
        /// at. The matrix rotates by minus that angle and sets its offset from the rotated origin
        /// (x, y) to (y - x, x - y). It then rotates back by the net angle.
        /// </summary>
        protected void SwapStageAxes(IVisibleLayer visibleLayer)
        {
            var rotateMatrix = Matrix.Identity;
            var netAngle = this.CurrentStagePosition.GetRotation() - visibleLayer.StagePosition.GetRotation();
            rotateMatrix.Rotate(-netAngle.GetValue(AngleUnit.Degrees));
            Position transformedOrigin = visibleLayer.GetTransformedOrigin();
            var point = rotateMatrix.Transform(new Point(transformedOrigin.X, transformedOrigin.Y));
            // With a net angle of 0 and origin (3, 5), the offsets become X = 5 - 3 = 2 and Y = 3
            // - 5 = -2, so the origin maps to (5, 3).
            rotateMatrix.OffsetY = -point.Y + point.X;
            rotateMatrix.OffsetX = -point.X + point.Y;
            rotateMatrix.Rotate(netAngle.GetValue(AngleUnit.Degrees));

            var transformData = new TransformData(rotateMatrix,"Swap Axes");
            visibleLayer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(visibleLayer, transformData));
        }

        /// <summary>
        /// Translating by minus twice the rotated origin's Y, between the rotate-out and
        /// rotate-back steps, moves the origin to its mirror image across the rotated X axis. At
        /// net angle 0, origin (3, 5) maps to (3, -5).
        /// </summary>
        protected void MirrorStageAxisVertical(IVisibleLayer visibleLayer)
        {
            var rotateMatrix = Matrix.Identity;
            var netAngle = this.CurrentStagePosition.GetRotation() - visibleLayer.StagePosition.GetRotation();
            rotateMatrix.Rotate(-netAngle.GetValue(AngleUnit.Degrees));
            Position transformedOrigin = visibleLayer.GetTransformedOrigin();
            var point = rotateMatrix.Transform(new Point(transformedOrigin.X, transformedOrigin.Y));
            rotateMatrix.Translate(0, -point.Y * 2);
            rotateMatrix.Rotate(netAngle.GetValue(AngleUnit.Degrees));

            var transformData = new TransformData(rotateMatrix, "Vertical Axis Mirror");
            visibleLayer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(visibleLayer, transformData));
        }

        /// <summary>
        /// Same as the vertical version on the other axis: at net angle 0, origin (3, 5) maps to
        /// (-3, 5).
        /// </summary>
        protected void MirrorStageAxisHorizontal(IVisibleLayer visibleLayer)
        {
            var rotateMatrix = Matrix.Identity;
            var netAngle = this.CurrentStagePosition.GetRotation() - visibleLayer.StagePosition.GetRotation();
            rotateMatrix.Rotate(-netAngle.GetValue(AngleUnit.Degrees));
            Position transformedOrigin = visibleLayer.GetTransformedOrigin();
            var point = rotateMatrix.Transform(new Point(transformedOrigin.X, transformedOrigin.Y));
            rotateMatrix.Translate(-point.X*2, 0);
            rotateMatrix.Rotate(netAngle.GetValue(AngleUnit.Degrees));
            var transformData = new TransformData(rotateMatrix, "Horizontal Axis Mirror");
            visibleLayer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(visibleLayer, transformData));
        }

        /// <summary>
        /// Flips Y about the layer's transformed origin within the frame rotated by the net angle.
        /// The prepended rotation runs before the flip and the appended one after it. All three
        /// steps are centred on the origin, so the origin itself does not move.
        /// </summary>
        protected void MirrorImageVertical(IVisibleLayer visibleLayer)
        {
            var rotateMatrix = Matrix.Identity;
            rotateMatrix.ScaleAt(1, -1, visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            var netAngle = this.CurrentStagePosition.GetRotation() - visibleLayer.StagePosition.GetRotation();
            rotateMatrix.RotateAtPrepend(-netAngle.GetValue(AngleUnit.Degrees), visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            rotateMatrix.RotateAt(netAngle.GetValue(AngleUnit.Degrees), visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            var transformData = new TransformData(rotateMatrix, "Vertical Image Mirror");
            visibleLayer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(visibleLayer, transformData));
        }

        /// <summary>
        /// Flips X instead of Y, with the same rotation framing, and the origin again stays fixed.
        /// </summary>
        protected void MirrorImageHorizontal(IVisibleLayer visibleLayer)
        {
            var rotateMatrix = Matrix.Identity;
            rotateMatrix.ScaleAt( -1, 1, visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            var netAngle = this.CurrentStagePosition.GetRotation() - visibleLayer.StagePosition.GetRotation();
            rotateMatrix.RotateAtPrepend(-netAngle.GetValue(AngleUnit.Degrees), visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            rotateMatrix.RotateAt(netAngle.GetValue(AngleUnit.Degrees), visibleLayer.GetTransformedOrigin().X, visibleLayer.GetTransformedOrigin().Y);
            var transformData = new TransformData(rotateMatrix, "Horizontal Image Mirror");
            visibleLayer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(visibleLayer, transformData));

        }


        /// <summary>
        /// Flattens a layer tree into staleDataList depth first. Groups of type LayerGroup are
        /// descended into but not added themselves, and any other layer is added as is.
        /// </summary>
        protected void FillStaleList(IList<ILayer> staleDataList, ILayer layer)
        {
            var layerToCheck = layer as LayerGroup;
            if (layerToCheck != null)
            {
                foreach (ILayer childLayer in layerToCheck.Layers)
                {
                    this.FillStaleList(staleDataList, childLayer);
                }
            }
            else
            {
                staleDataList.Add(layer);
            }
        }

        /// <summary>
        /// Walks every layer group of the current project. Only layers found in Data are aligned,
        /// and each gets its own history entry through ApplyAlignmentToLayer.
        /// </summary>
        protected void ApplyAlignmentAllLayers(IList<PointMapping> points, string description)
        {
            foreach (var perseusLayerGroup in this.ProjectService.CurrentProject.LayerGroups)
            {
                this.ApplyAlignmentAllLayers(perseusLayerGroup, points, description);
            }
        }

        /// <summary>
        /// Re-expresses transform in a frame rotated by revAngle: a rotation of -revAngle is
        /// applied before it and +revAngle after it. revAngle is the stage R in degrees minus
        /// angle, or just -angle when the stage has no R. Example: R 30 and angle 10 give revAngle
        /// 20, so a pure translation has its offset vector rotated by 20 degrees, while a pure
        /// rotation about the origin is unchanged. Matrix is a struct, so ref is what makes the
        /// change reach the caller.
        /// </summary>
        internal void FixForAngle(Angle angle, ref Matrix transform)
        {
            Angle revAngle;
            if(this.CurrentStagePosition.HasR)
            {
                revAngle = new Angle(this.CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.DegreeAngle), AngleUnit.Degrees) - angle;
            }
            else
            {
                revAngle = -angle;
            }

            transform.RotatePrepend(-revAngle.GetValue(AngleUnit.Degrees));
            transform.Rotate(revAngle.GetValue(AngleUnit.Degrees));
        }

        /// <summary>
        /// Overridable hooks. The defaults correct for the layer's rotation and write the result to
        /// its history.
        /// </summary>
        protected virtual void AlignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            ApplyTransformToVisibleLayer(layer, transform, description, points);
        }

        protected virtual void RealignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            ReapplyTransformToVisibleLayer(layer, transform, description, points);
        }

        private void ApplyTransformToVisibleLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            // transform is a local copy of the caller's struct here, so the angle fix changes only
            // what gets stored.
            this.FixForAngle(layer.StagePosition.GetRotation(), ref transform);
            var transformData = new TransformData(transform, description, points);
            layer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(layer, transformData));
        }

        private void ReapplyTransformToVisibleLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            this.FixForAngle(layer.StagePosition.GetRotation(), ref transform);
            var transformData = new TransformData(transform, description, points);

            if (layer.TransformHistory.Count > 0) // If there's been some alignments, just update the last one.  
            {
                layer.TransformHistory[layer.TransformHistory.Count - 1].Update(transform, points);
            }
            else
            {
                layer.TransformHistory.Add(transformData);
            }
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(layer, transformData));
        }

        private void ApplyAlignmentAllLayers(ILayerGroup group, IList<PointMapping> points, string description)
        {
            foreach (ILayer item in group.Layers)
            {
                // An item is tested as a group and as a visible layer separately, so one that is
                // both is recursed into and also aligned.
                var nestedGroup = item as ILayerGroup;
                if (nestedGroup != null)
                {
                    this.ApplyAlignmentAllLayers(nestedGroup, points, description);
                }

                var visibleLayer = item as IVisibleLayer;
                if (visibleLayer != null)
                {
                    if (this.Data.Contains(visibleLayer))
                    {
                        this.ApplyAlignmentToLayer(visibleLayer, points, description);
                    }
                }
            }
        }
    }
}

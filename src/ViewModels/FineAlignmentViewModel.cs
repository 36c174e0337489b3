/*
 * Drives an interactive fine alignment of layers: commands build small rotate, scale or translate
 * steps, fold them into one cumulative matrix, and UpdateLayers pushes that whole matrix onto
 * every alignment layer after each step. BeginFineAlignment must run first, since it fills the
 * layer list and the per-layer dictionaries and resets the matrix to identity. Done and Cancel end
 * the session through Cleanup, which nulls that state again. In transformation mode each layer
 * holds one "Fine Alignment" entry in its transform history that is rewritten in place; otherwise
 * the matrix offset shifts the layer's stage position from a recorded start. Cancel undoes both
 * kinds of change, while Done keeps them.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Extensions;
using Maps.Common.Various;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Maps.UI.ViewModels
{
    public class FineAlignmentViewModel : ViewerControlViewModelBase, IFineAlignmentStep
    {
        #region Private fields

        /// <summary>
        /// Cumulative transform of the whole session, starting as identity in BeginFineAlignment.
        /// Every step is folded into it, and UpdateLayers always applies the total rather than the
        /// single step, so repeated updates replace earlier results instead of stacking on them.
        /// </summary>
        private Matrix fineAlignmentMatrix;

        /// <summary>
        /// sensitivityBase * Sensitivity = factor to adjust displacement by when doing fine alignment
        /// </summary>
        private readonly float sensitivityBase = 0.0001f;

        /// <summary>
        /// Degrees
        /// </summary>
        private readonly float rotateBase = 10000f;
        /// <summary>
        /// Base step sizes that are multiplied by SensitivityFactor; the constructor overwrites
        /// these initial values from the FineAlignment.* app settings.
        /// </summary>
        private readonly float translateBase = 1f;
        private readonly float scaleBase = 100f;

        /// <summary>
        /// Slider value. SensitivityFactor = sensitivity * sensitivityBase, so 0.5 with a base of
        /// 0.0001 gives 0.00005 per unit of base; a rotate base of 10000 then makes each rotate
        /// press turn by 0.5 degrees.
        /// </summary>
        private float sensitivity = 0.5f;
        private IList<IVisibleLayer> alignmentLayers;
        /// <summary>
        /// Holds one TransformData per layer, so later steps update the existing history entry
        /// instead of adding a new one; Cancel removes these entries.
        /// </summary>
        private Dictionary<IVisibleLayer, TransformData> transformDatas;
        /// <summary>
        /// Pivot for rotate and scale steps while IsCompucentric is set, in the same coordinates as
        /// fineAlignmentMatrix. UpdateCompucentricCenter recomputes it only while
        /// IsCompucentricVisible is true.
        /// </summary>
        private Point compucentricCenter;
        /// <summary>
        /// Set in BeginFineAlignment: true edits transform histories, false moves stage positions.
        /// </summary>
        private bool usingTransformation;
        /// <summary>
        /// Stage position of each layer before its first move in position mode. The matrix offset
        /// is added to this base, and Cancel restores it.
        /// </summary>
        protected Dictionary<IVisibleLayer, Rendario.Applications.SAL.Position> initialPositions;
        private bool isCompucentric;
        private bool isCompucentricVisible;
        private bool isContained;
        private bool isRotateVisible = true;
        private bool isScaleVisible = true;
        private bool displayDelta;

        /// <summary>
        /// Displayed deltas, equal to the starting delta passed to BeginFineAlignment plus the
        /// matrix offset.
        /// </summary>
        private Rendario.Types.Length shiftX;
        private Rendario.Types.Length shitfY;
        /// <summary>
        /// Starting delta from BeginFineAlignment, kept so UpdateLayers can rebuild ShiftX and
        /// ShiftY as start plus offset.
        /// </summary>
        private Rendario.Types.Length initPosY;
        private Rendario.Types.Length initPosX;

        #endregion //Private fields

        #region Initializations

        public FineAlignmentViewModel(
            IPerseusApplication perseusApplication,
            MainWindowViewModel mainViewModel) : base(perseusApplication, mainViewModel)
        {
            // Each setting is parsed with the invariant culture, so a decimal point is expected
            // whatever the UI locale. A missing key hands null to float.Parse, which throws and
            // stops construction.
            this.sensitivityBase = float.Parse(
                ConfigurationManager.AppSettings["FineAlignment.SensitivityFactor"],
                CultureInfo.InvariantCulture);
            this.rotateBase = float.Parse(
                ConfigurationManager.AppSettings["FineAlignment.RotateBase"],
                CultureInfo.InvariantCulture);
            this.translateBase = float.Parse(
                ConfigurationManager.AppSettings["FineAlignment.TranslateBase"],
                CultureInfo.InvariantCulture);
            this.scaleBase = float.Parse(
                ConfigurationManager.AppSettings["FineAlignment.ScaleBase"],
                CultureInfo.InvariantCulture);
       
            // Rotate and scale handlers go through AppendTransform so they turn about the pivot,
            // while the move handlers translate the matrix directly.
            RotateCounterClockwiseCommand = new MapsCommand(_ => RotateCounterClockwise(), "RotateCounterClockwiseCommand", false);
            RotateClockwiseCommand = new MapsCommand(_ => RotateClockwise(), "RotateCounterClockwiseCommand", false);
            MoveDownCommand = new MapsCommand(_ => MoveDown(), "RotateCounterClockwiseCommand", false);
            MoveDownLeftCommand = new MapsCommand(_ => MoveDownLeft(), "RotateCounterClockwiseCommand", false);
            MoveLeftCommand = new MapsCommand(_ => MoveLeft(), "RotateCounterClockwiseCommand", false);
            MoveUpLeftCommand = new MapsCommand(_ => MoveUpLeft(), "RotateCounterClockwiseCommand", false);
            MoveUpCommand = new MapsCommand(_ => MoveUp(), "RotateCounterClockwiseCommand", false);
            MoveUpRightCommand = new MapsCommand(_ => MoveUpRight(), "RotateCounterClockwiseCommand", false);
            MoveRightCommand = new MapsCommand(_ => MoveRight(), "RotateCounterClockwiseCommand", false);
            MoveDownRightCommand = new MapsCommand(_ => MoveDownRight(), "RotateCounterClockwiseCommand", false);
            DoneCommand = new MapsCommand(_ => Done(), "RotateCounterClockwiseCommand", false);
            CancelCommand = new MapsCommand(_ => Cancel(), "RotateCounterClockwiseCommand", false);
            ScaleDownCommand = new MapsCommand(_ => ScaleDown(), "RotateCounterClockwiseCommand", false);
            ScaleUpCommand = new MapsCommand(_ => ScaleUp(), "RotateCounterClockwiseCommand", false);
        }
        #endregion //Initializations

        #region IFineAlignmentStep Interface

        /// <summary>
        /// Starts a session. Only layers that implement IVisibleLayer are kept; the others are
        /// ignored. applyingTransformation chooses between transform-history mode, which shows
        /// rotate and scale, and stage-position mode, which shows the deltas. deltaPointX and
        /// deltaPointY seed ShiftX and ShiftY. The matrix and both dictionaries are created anew
        /// for each call.
        /// </summary>
        public void BeginFineAlignment(IList<ILayer> layers, bool isInSequence, bool applyingTransformation = true, double deltaPointX = 0, double deltaPointY = 0)
        {
            alignmentLayers = new List<IVisibleLayer>();

            foreach (var layer in layers)
            {
                if (layer is IVisibleLayer)
                {
                    this.alignmentLayers.Add((IVisibleLayer)layer);
                }
            }

            // Compucentric pivoting is on exactly when a single layer is aligned, but its center
            // is only tracked and shown when transformations are applied as well.
            this.IsCompucentricVisible = this.alignmentLayers.Count == 1 & applyingTransformation;
            this.IsCompucentric = this.alignmentLayers.Count == 1;
            // Must come after the two lines above, because it reads alignmentLayers[0] and checks
            // IsCompucentricVisible.
            UpdateCompucentricCenter();
            this.IsContained = isInSequence;

            this.IsRotateVisible = applyingTransformation;
            this.IsScaleVisible = applyingTransformation;
            this.DisplayDelta = !applyingTransformation;

            fineAlignmentMatrix = new Matrix();

            this.initPosX = new Rendario.Types.Length(deltaPointX);
            this.initPosY = new Rendario.Types.Length(deltaPointY);
            this.ShiftX = this.initPosX;
            this.ShiftY = this.initPosY;

            this.usingTransformation = applyingTransformation;

            this.transformDatas = new Dictionary<IVisibleLayer, TransformData>();
            this.initialPositions = new Dictionary<IVisibleLayer, Rendario.Applications.SAL.Position>();

            OnStarted();
        }

        public void CancelFineAlignment()
        {
            this.Cancel();
        }

        public void CompleteFineAlignment()
        {
            this.Done();
        }

        #endregion //Fine Alignment Step Interface

        #region Methods
        /// <summary>
        /// Computes the pivot from the single layer's stage X/Y. The point is mapped through the
        /// aggregate of the layer's transform history and then rotated by the layer's stage
        /// rotation minus the current stage rotation, so it lands where the layer appears on the
        /// canvas. The history includes this session's own entry, so calling this after each update
        /// keeps the pivot on the moved layer.
        /// </summary>
        private void UpdateCompucentricCenter()
        {
            if (this.IsCompucentricVisible)
            {
                this.compucentricCenter = new Point(
                    this.alignmentLayers[0].StagePosition.X.GetValue(),
                    this.alignmentLayers[0].StagePosition.Y.GetValue());

                var pt = new[] { this.compucentricCenter };

                // Account for the layer's ruler transform
                this.alignmentLayers[0].TransformHistory.Aggregate().Transform(pt);

                // Account for the layer's stage rotation relative to the current rotation
                Matrix mat = new Matrix();

                // The 'relative' rotation should be relative to the canvas, not relative to actual world stage rotation
                // Therefore we should use PerseusApplicaiton.ActiveMicroscopeManager.CurrentStagePosition.R
                if(this.PerseusApplication.ActiveMicroscopeManager != null)
                {
                    // Example: a layer rotation of 30 degrees and a current stage R of 10 degrees
                    // give a 20 degree rotation. With no microscope manager, the full layer
                    // rotation is used.
                    mat.Rotate(alignmentLayers[0].StagePosition.GetRotation().GetValue(Rendario.Types.AngleUnit.Degrees)
                        - this.PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Degrees);
                }
                else
                {
                    mat.Rotate(alignmentLayers[0].StagePosition.GetRotation()
                        .GetValue(Rendario.Types.AngleUnit.Degrees));
                }
                mat.Transform(pt);

                this.compucentricCenter = new Point(pt[0].X, pt[0].Y);
            }
        }
        #endregion //Methods
        #region Cancel/Done

        /// <summary>
        /// Drops the session state and restores button visibility to its defaults. Changes already
        /// made to layers stay as they are, so Cancel undoes them before calling this.
        /// </summary>
        private void Cleanup()
        {
            this.alignmentLayers = null;
            this.transformDatas = null;
            this.initialPositions = null;
            this.IsRotateVisible = true;
            this.IsScaleVisible = true;
            this.DisplayDelta = false;
        }

        #endregion //Cancel/Done
        #region ViewModelBase

        /// <summary>
        /// Rebuilds Data from the current project's layer groups. With no project, Data becomes an
        /// empty list and DataProject becomes null.
        /// </summary>
        protected override void UpdateData()
        {
            IList<ILayer> dataList = new List<ILayer>();
            if (this.ProjectService.CurrentProject != null)
            {
                foreach (LayerGroup layerGroup in this.ProjectService.CurrentProject.LayerGroups)
                {
                    dataList.Add(layerGroup);
                }
            }
            this.DataProject = this.ProjectService.CurrentProject;
            this.Data = dataList;
        }

        #endregion ViewModelBase
        #region Transformations
        /// <summary>
        /// Applies the whole cumulative matrix to every alignment layer, then refreshes the pivot
        /// and the displayed deltas.
        /// </summary>
        private void UpdateLayers()
        {
            foreach (var layer in this.alignmentLayers)
            {
                // Cloned so the per-layer angle correction does not alter the shared cumulative
                // matrix.
                var transform = fineAlignmentMatrix.Clone();

                if (usingTransformation)
                {
                    this.FixForAngle(
                    layer.StagePosition.GetRotation().ToQuantity(),
                    ref transform);

                    // Utilizes a Dictionary to keep track of created TransformData objects, to make sure we only have one per layer
                    if (transformDatas.ContainsKey(layer) && layer.TransformHistory.Contains(transformDatas[layer]))
                    {
                        this.transformDatas[layer].UpdateTransform(transform);
                    }
                    else
                    {
                        // Reached when the entry is missing or no longer in the history; a new
                        // entry is added and becomes the tracked one for this layer.
                        var t = new TransformData(transform, "Fine Alignment");
                        layer.TransformHistory.Add(t);
                        transformDatas[layer] = t;
                    }
                }
                else
                {
                    // This will update the layer's position information
                    if (!initialPositions.ContainsKey(layer))
                    {
                        // Recorded only once per session, before the first move, so every later
                        // update starts from the same base.
                        initialPositions.Add(layer, layer.StagePosition);
                    }

                    // This block of code gets a new stage position for the layer - if we're moving more than
                    // 1 delta (due to FA), we need to back track a bit
                    var newposition = initialPositions[layer];
                    // Only the matrix offsets are used here, so rotate and scale steps have no
                    // effect in this mode. Example: a start of (100, 50) and an offset of (0.3,
                    // -0.1) give (100.3, 49.9), however many steps produced that offset.
                    var shift = new Rendario.Types.PointD(transform.OffsetX, transform.OffsetY);
                    var pt = new Rendario.Types.PointD((double)newposition.X, (double)newposition.Y) + shift;
                    var lqpos = layer.StagePosition;
                    lqpos.X = new Rendario.Common.Quantities.Length(pt.X);                    
                    lqpos.Y = new Rendario.Common.Quantities.Length(pt.Y);                    
                    // The position is read, edited and then assigned back through the setter so
                    // the layer receives the new value.
                    layer.StagePosition = lqpos;
                }
            }

            this.UpdateCompucentricCenter();

            // Keeps displayed deltas accurate.
            this.ShiftX = this.initPosX + new Rendario.Types.Length(fineAlignmentMatrix.OffsetX);

            this.ShiftY = this.initPosY + new Rendario.Types.Length(fineAlignmentMatrix.OffsetY);
        }

        /// <summary>
        /// Accounts for rotational differences between the layer being modified
        /// and the current stage rotation
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="transform"></param>
        private void FixForAngle(Rendario.Common.Quantities.Angle angle,
            ref Matrix transform)
        {
            // The relative rotation is the current stage R minus the layer angle. Without an R
            // value the current rotation counts as zero, giving -angle.
            Rendario.Common.Quantities.Angle relativeRotation;

            if (this.CurrentStagePosition.HasR)
            {
                relativeRotation =
                    new Rendario.Common.Quantities.Angle(
                        this.CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees),
                        Rendario.Common.Quantities.AngleUnit.Degrees) - angle;
            }
            else
            {
                relativeRotation = (-angle);
            }

            // Wraps the transform between two opposite rotations: RotatePrepend turns points by
            // degreesToUndo before the transform, and Rotate turns them back afterwards. This
            // expresses the same step in a frame rotated by the layer's angle relative to the
            // stage. Example: layer 30 degrees and stage 10 degrees give relative 20 and
            // degreesToUndo -20.
            double degreesToUndo = -relativeRotation.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees);
            transform.RotatePrepend(degreesToUndo);
            transform.Rotate(-degreesToUndo);
        }

        /// <summary>
        /// Moves the pivot to the origin, applies the step, then moves the pivot back, so rotate
        /// and scale turn about compucentricCenter instead of the coordinate origin. Without the
        /// two translations a single layer would also drift. Ends by pushing the new total to the
        /// layers.
        /// </summary>
        private void AppendTransform(Matrix transform)
        {
            if (this.IsCompucentric)
            {
                this.fineAlignmentMatrix.Translate(-this.compucentricCenter.X, -this.compucentricCenter.Y);
            }

            this.fineAlignmentMatrix.Append(transform);

            if (this.IsCompucentric)
            {
                this.fineAlignmentMatrix.Translate(this.compucentricCenter.X, this.compucentricCenter.Y);
            }

            this.UpdateLayers();
        }
        #endregion //Transformations
        #region Properties

        /// <summary>
        /// Per-step multiplier shared by every command: the slider value times the configured base.
        /// </summary>
        private float SensitivityFactor
        {
            get
            {
                return Sensitivity * this.sensitivityBase;
            }
        }

        public float Sensitivity
        {
            get
            {
                return this.sensitivity;
            }
            // Values that the helper treats as equal at precision 5 are ignored, so slider
            // rounding does not raise change notifications.
            set
            {
                // We need to accommodate our viewmodel to believe that we're using all 9 decimal places.
                // Since the dataTrigger rounds the values for us, we need to modify their threshold for change.
                if (!Maps.Common.Types.Decimal.FloatEqualsWithPrecision(value, this.sensitivity, 5))
                {
                    this.sensitivity = value;
                    this.OnPropertyChanged("Sensitivity");
                }
            }
        }

        public bool IsCompucentric
        {
            get
            {
                return this.isCompucentric;
            }
            set
            {
                if (this.isCompucentric != value)
                {
                    this.isCompucentric = value;
                    this.OnPropertyChanged("IsCompucentric");
                }
            }
        }

        public bool IsCompucentricVisible
        {
            get
            {
                return this.isCompucentricVisible;
            }
            set
            {
                if (this.isCompucentricVisible != value)
                {
                    this.isCompucentricVisible = value;
                    this.OnPropertyChanged("IsCompucentricVisible");
                }
            }
        }

        public bool IsContained
        {
            get
            {
                return this.isContained;
            }
            set
            {
                if (this.isContained != value)
                {
                    this.isContained = value;
                    this.OnPropertyChanged("IsContained");
                }
            }
        }

        /// <summary>
        /// Null before BeginFineAlignment and again after Done or Cancel.
        /// </summary>
        public IList<IVisibleLayer> AlignmentLayers
        {
            get { return this.alignmentLayers; }
        }

        #endregion //Properties
        #region Events

        /// <summary>
        /// Raised at the end of Cancel, Done and BeginFineAlignment respectively, after the session
        /// state has been set or cleared.
        /// </summary>
        public event EventHandler CancelledAlignment;
        public event EventHandler FinishedAlignment;
        public event EventHandler StartedAlignment;

        private void OnCancelled()
        {
            CancelledAlignment?.Invoke(this, EventArgs.Empty);
        }

        private void OnFinished()
        {
            FinishedAlignment?.Invoke(this, EventArgs.Empty);
        }

        private void OnStarted()
        {
            StartedAlignment?.Invoke(this, EventArgs.Empty);
        }
        #endregion //Events

        #region Commands

        #region Cancel/Done

        public ICommand DoneCommand
        {
            get; private set;
        }

        /// <summary>
        /// Keeps every change made to the layers and only clears the session state.
        /// </summary>
        private void Done()
        {
            Cleanup();
            OnFinished();
        }

        public ICommand CancelCommand
        {
            get; private set;
        }

        // Cancel also undoes the moves of layers within a stitch sequence.
        private void Cancel()
        {
            // Only entries still present in a layer's history are removed, so an entry already
            // removed elsewhere is skipped.
            foreach (var changedLayer in transformDatas)
            {
                if (changedLayer.Key.TransformHistory.Contains(changedLayer.Value))
                {
                    changedLayer.Key.TransformHistory.Remove(changedLayer.Value);
                }
            }

            // Puts each layer moved in position mode back at the position recorded before its
            // first move.
            foreach (var changedLayer in initialPositions)
            {
                changedLayer.Key.StagePosition = changedLayer.Value;
            }

            Cleanup();
            OnCancelled();
        }

        #endregion //Cancel/Done
        #region Buttons
        public ICommand ScaleDownCommand
        {
            get; private set;
        }

        /// <summary>
        /// Example: a factor of 0.00005 and a scale base of 100 give 1 - 0.005 = 0.995, a 0.5%
        /// shrink per press about the pivot, while ScaleUp uses 1.005. Steps multiply, so two
        /// presses give about 0.990.
        /// </summary>
        private void ScaleDown()
        {
            var m = new Matrix();

            var factor = 1 - (this.scaleBase * this.SensitivityFactor);

            m.Scale(factor, factor);

            this.AppendTransform(m);
        }

        public ICommand ScaleUpCommand
        {
            get; private set;
        }

        private void ScaleUp()
        {
            var m = new Matrix();

            var factor = 1 + (this.scaleBase * this.SensitivityFactor);
            m.Scale(factor, factor);

            AppendTransform(m);
        }

        /// <summary>
        /// Set on every UpdateLayers call, and each set raises a change notification even when the
        /// value is the same.
        /// </summary>
        public Rendario.Types.Length ShiftX
        {
            get { return shiftX; }
            set
            {
                shiftX = value;
                OnPropertyChanged("ShiftX");
            }
        }

        public Rendario.Types.Length ShiftY
        {
            get { return shitfY; }
            set
            {
                shitfY = value;
                OnPropertyChanged("ShiftY");
            }
        }

        /// <summary>
        /// True only in stage-position mode; Cleanup resets it to false.
        /// </summary>
        public bool DisplayDelta
        {
            get
            {
                return displayDelta;
            }
            set
            {
                displayDelta = value;
                OnPropertyChanged("DisplayDelta");
            }
        }

        public bool IsRotateVisible
        {
            get
            {
                return isRotateVisible;
            }
            set
            {
                isRotateVisible = value;
                OnPropertyChanged("IsRotateVisible");
            }
        }

        public bool IsScaleVisible
        {
            get
            {
                return isScaleVisible;
            }
            set
            {
                isScaleVisible = value;
                OnPropertyChanged("IsScaleVisible");
            }
        }
        #endregion //Buttons
        #region Rotations

        public ICommand RotateCounterClockwiseCommand
        {
            get; private set;
        }

        /// <summary>
        /// Rotates by a positive step here and by a negative one in RotateClockwise. The step in
        /// degrees is rotateBase * SensitivityFactor, and AppendTransform makes it turn about the
        /// pivot.
        /// </summary>
        private void RotateCounterClockwise()
        {
            var m = new Matrix();

            m.Rotate(this.rotateBase * this.SensitivityFactor);


            this.AppendTransform(m);
        }


        public ICommand RotateClockwiseCommand
        {
            get; private set;
        }

        private void RotateClockwise()
        {
            var m = new Matrix();

            m.Rotate(-this.rotateBase * this.SensitivityFactor);

            AppendTransform(m);
        }
        #endregion //Rotations

        #region Axis Translations (4-Directional Arrows)


        public ICommand MoveDownCommand
        {
            get; private set;
        }

        /// <summary>
        /// Rotates the step by the viewer rotation so the arrow follows the screen rather than the
        /// stage axes, then appends it as a translation; a pure shift needs no pivot. Example: at a
        /// viewer rotation of 90 degrees, the step (0, -s) becomes (s, 0).
        /// </summary>
        private void MoveDown()
        {
            var m = new Matrix();
            m.Rotate(Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(0, -this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveRightCommand
        {
            get; private set;
        }

        /// <summary>
        /// Step (s, 0) before the viewer rotation; at 90 degrees it becomes (0, s).
        /// </summary>
        private void MoveRight()
        {
            var m = new Matrix();
            m.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(this.translateBase * this.SensitivityFactor, 0) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveLeftCommand
        {
            get; private set;
        }

        private void MoveLeft()
        {
            var m = new Matrix();
            m.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(-this.translateBase * this.SensitivityFactor, 0) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveUpCommand
        {
            get; private set;
        }

        private void MoveUp()
        {
            var m = new Matrix();
            m.Rotate(
                (float)this.Root.ViewerControlViewModel.ViewerRotation.GetValue(
                    Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(0, this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }
        #endregion //Axis Translations (4-Directional Arrows)
        #region Diagonal Translations

        public ICommand MoveDownRightCommand
        {
            get; private set;
        }

        /// <summary>
        /// Diagonal steps use s on both axes, so each is about 1.41 times as long as an axial step.
        /// </summary>
        private void MoveDownRight()
        {
            var m = new Matrix();
            m.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(this.translateBase * this.SensitivityFactor, -this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveUpRightCommand
        {
            get; private set;
        }

        private void MoveUpRight()
        {
            var m = new Matrix();

            m.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(this.translateBase * this.SensitivityFactor, this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveUpLeftCommand
        {
            get; private set;
        }

        private void MoveUpLeft()
        {
            var m = new Matrix();

            m.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(-this.translateBase * this.SensitivityFactor, this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        public ICommand MoveDownLeftCommand
        {
            get; private set;
        }

        private void MoveDownLeft()
        {
            var m = new Matrix();
            m.Rotate((float)this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new[] { new Point(-this.translateBase * this.SensitivityFactor, -this.translateBase * this.SensitivityFactor) };
            m.Transform(pt);

            this.fineAlignmentMatrix.Translate(pt[0].X, pt[0].Y);

            this.UpdateLayers();
        }

        // For 2D panel navigation
        public void Move(Rendario.Types.PointD moveVector)
        {
            // Example: a vector of (2, 3) adds exactly (2, 3) to the matrix offset, whatever the
            // viewer rotation or sensitivity.
            var m = new Matrix();
            m.Rotate((float)this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));

            var pt = new Point(moveVector.X, moveVector.Y);
            m.Transform(new[] { pt });

            // The vector arrives in the layers' stage frame (the dragging layer rotates it), so it is
            // added as it is; the rotated point above is not used.
            this.fineAlignmentMatrix.Translate(moveVector.X, moveVector.Y);

            this.UpdateLayers();
        }

        #endregion //Diagonal Translations
        #endregion
    }
}

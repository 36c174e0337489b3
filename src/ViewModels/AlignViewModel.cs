/*
 * Lets the user mark two points in the viewer, then rotates either the stage or the scan by the
 * angle of the line from point 1 to point 2, and zooms the view onto both points. The two
 * PlacePoint commands store each point in the viewer model and switch the viewer into Align mode,
 * saving the mode it left. Once both points are placed, PromptToAlign asks which rotation to use.
 * Align and AlignUsingScanRotation run alignWorker_DoWork on a BackgroundWorker, and its
 * completion calls Close, which clears the points and restores the saved mode. UpdateState
 * recomputes visibility, enablement and command availability whenever the project, the
 * stage-rotation ability, scan rotation, holder alignment or the viewer mode changes.
 */
namespace Maps.UI.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;

    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.SAL;
    using Rendario.Common.Quantities;

    using Maps.Common.Extensions;
    using Maps.Common.Services;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Services;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
    using Angle = Rendario.Common.Quantities.Angle;
    using Position = Rendario.Applications.SAL.Position;
    using Length = Rendario.Common.Quantities.Length;

    public class AlignViewModel : ViewModelBase
    {
        private readonly IPerseusApplication perseusApplication;
        /// <summary>
        /// Fetched from the service locator when the object is built, before the constructor body
        /// runs.
        /// </summary>
        private readonly IProjectService projectService = MapsServices.GetService<IProjectService>();
        /// <summary>
        /// Holds the same instance as mainViewModel, because the constructor assigns both from the
        /// one parameter; the code below uses both names.
        /// </summary>
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly ViewerControlViewModel mainViewerViewModel;
        private readonly ScanRotationViewModel scanRotationViewModel;
        private readonly MainWindowViewModel mainViewModel;

        /// <summary>
        /// Viewer alignment mode in effect before the first point switched the viewer to Align.
        /// Reset restores it, and it starts as None.
        /// </summary>
        private AlignmentMode previousAlignmentMode;
        /// <summary>
        /// Stage angle at which the current point coordinates are valid. RotatePoints turns the
        /// points by the difference from this angle and then stores the new angle.
        /// </summary>
        private Angle previousAngle;

        private bool alignVisible;
        private bool alignEnabled;
        /// <summary>
        /// Local placed-point flags. PlacePoint sets them in step with the viewer model's own
        /// AlignmentPoint1Enabled/AlignmentPoint2Enabled flags, and Reset clears all four together.
        /// </summary>
        private bool alignmentPoint1Enabled;
        private bool alignmentPoint2Enabled;

        public AlignViewModel(IPerseusApplication perseusApplication, ScanRotationViewModel scanRotationViewModel, MainWindowViewModel mainViewModel)
        {
            this.mainWindowViewModel = mainViewModel;
            this.mainViewerViewModel = mainViewModel.ViewerControlViewModel;

            this.perseusApplication = perseusApplication;
            this.scanRotationViewModel = scanRotationViewModel;
            this.mainViewModel = mainViewModel;
            this.AlignmentPoint1Enabled = false;
            this.AlignmentPoint2Enabled = false;

            // These subscriptions keep AlignVisible, AlignEnabled and the command states current.
            // OnDispose removes the same handlers.
            this.mainViewerViewModel.PropertyChanged += this.mainViewerViewModel_PropertyChanged;
            this.mainViewModel.PropertyChanged += this.mainViewModel_PropertyChanged;

            this.previousAlignmentMode = AlignmentMode.None;

            // Microscope events are hooked only when a manager exists at construction. Stage
            // events are hooked only when stage rotation is supported, and scan events only when
            // scan rotation is supported.
            if (this.perseusApplication.ActiveMicroscopeManager != null)
            {
                if (perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported)
                {
                    this.perseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged += this.MicroscopeManager_CurrentStagePositionChanged;
                    this.perseusApplication.ActiveMicroscopeManager.CanRotateStageChanged += this.ActiveMicroscopeManager_CanRotateStageChanged;
                }

                if (scanRotationViewModel.ScanRotationSupported)
                {
                    scanRotationViewModel.PropertyChanged += this.scanRotationViewModel_PropertyChanged;
                }
            }

            this.projectService.CurrentProjectChanged += this.ProjectManager_CurrentProjectChanged;

            // The placing commands get no CanExecute predicate here. Align and Cancel are gated by
            // predicates that UpdateState re-queries.
            this.PlacePoint1aCommand = new Plugins.ViewModels.MapsCommand(PlacePoint1a);
            this.PlacePoint2aCommand = new Plugins.ViewModels.MapsCommand(PlacePoint2a);
            this.AlignCommand = new Plugins.ViewModels.MapsCommand((_) => this.Align(), CanAlignCommandExecute);
            this.CancelAlignCommand = new Plugins.ViewModels.MapsCommand(_ => this.Cancel(), CanCancelAlignCommandExecute);

            // This must come after the commands are created, because UpdateState raises
            // CanExecuteChanged on AlignCommand and CancelAlignCommand.
            this.UpdateState();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.projectService.CurrentProjectChanged -= this.ProjectManager_CurrentProjectChanged;

                // Unsubscribes under the same conditions as the constructor, evaluated against the
                // manager and support flags as they are now.
                if (this.perseusApplication.ActiveMicroscopeManager != null)
                {
                    if (this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported)
                    {
                        this.perseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged -= this.MicroscopeManager_CurrentStagePositionChanged;
                        this.perseusApplication.ActiveMicroscopeManager.CanRotateStageChanged -= this.ActiveMicroscopeManager_CanRotateStageChanged;
                    }

                    if (this.scanRotationViewModel.ScanRotationSupported)
                    {
                        this.scanRotationViewModel.PropertyChanged -= this.scanRotationViewModel_PropertyChanged;
                    }
                }

                this.mainViewerViewModel.PropertyChanged -= this.mainViewerViewModel_PropertyChanged;
                this.mainViewModel.PropertyChanged -= this.mainViewModel_PropertyChanged;
            }

            base.OnDispose(disposing);
        }

        private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            this.UpdateState();
        }

        private void scanRotationViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.scanRotationViewModel.ScanRotationEnabled))
            {
                this.UpdateState();
            }
        }

        private void ActiveMicroscopeManager_CanRotateStageChanged(object sender, EventArgs<bool> e)
        {
            this.UpdateState();
        }

        private void mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.mainViewModel.HolderAlignmentInProgress))
            {
                this.UpdateState();
            }
        }

        private void mainViewerViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.mainViewerViewModel.AlignmentMode))
            {
                this.UpdateState();
            }
        }

        private void MicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            // Points follow stage moves only while AlignEnabled is true. A null R is taken as its
            // default value.
            if (this.AlignEnabled)
            {
                this.RotatePoints(e.NewPosition.R.GetValueOrDefault().ToQuantity());
            }
        }

        private void UpdateState()
        {
            // Visible only with a manager that supports stage rotation and an open project.
            this.AlignVisible =
                this.perseusApplication.ActiveMicroscopeManager != null &&
                this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported &&
                this.projectService.CurrentProject != null;

            if (this.perseusApplication.ActiveMicroscopeManager != null)
            {
                // Needs stage rotation or scan rotation to be possible right now, and the viewer
                // to be in Align, None or Holder mode. For example, CanRotateStage false,
                // ScanRotationEnabled true and mode None gives true.
                this.AlignEnabled = (this.perseusApplication.ActiveMicroscopeManager.CanRotateStage ||
                                     this.scanRotationViewModel.ScanRotationEnabled) &&
                                    (this.mainViewerViewModel.AlignmentMode == AlignmentMode.Align ||
                                     this.mainViewerViewModel.AlignmentMode == AlignmentMode.None ||
                                     this.mainViewerViewModel.AlignmentMode == AlignmentMode.Holder);
            }
            else
            {
                this.AlignEnabled = false;
            }

            // Both commands depend on the state set above and on the point flags, so they are
            // re-queried on every update.
            this.AlignCommand.RaiseCanExecuteChanged();
            this.CancelAlignCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes. The three flag properties
        /// below follow the same pattern.
        /// </summary>
        public bool AlignVisible
        {
            get
            {
                return this.alignVisible;
            }

            set
            {
                if (this.alignVisible != value)
                {
                    this.alignVisible = value;
                    this.OnPropertyChanged(nameof(this.AlignVisible));
                }
            }
        }

        public bool AlignEnabled
        {
            get
            {
                return this.alignEnabled;
            }

            set
            {
                if (this.alignEnabled != value)
                {
                    this.alignEnabled = value;
                    this.OnPropertyChanged(nameof(this.AlignEnabled));
                }
            }
        }

        public bool AlignmentPoint1Enabled
        {
            get
            {
                return this.alignmentPoint1Enabled;
            }

            set
            {
                if (this.alignmentPoint1Enabled != value)
                {
                    this.alignmentPoint1Enabled = value;
                    this.OnPropertyChanged(nameof(this.AlignmentPoint1Enabled));
                }
            }
        }

        public bool AlignmentPoint2Enabled
        {
            get
            {
                return this.alignmentPoint2Enabled;
            }

            set
            {
                if (this.alignmentPoint2Enabled != value)
                {
                    this.alignmentPoint2Enabled = value;
                    this.OnPropertyChanged(nameof(this.AlignmentPoint2Enabled));
                }
            }
        }

        public IMapsCommand PlacePoint1aCommand { get; }

        public IMapsCommand PlacePoint2aCommand { get; }

        public IMapsCommand AlignCommand { get; }

        private bool CanAlignCommandExecute()
        {
            // Requires no holder alignment in progress, the viewer in Align, None or Holder mode,
            // and both points placed. Placing a point switches the viewer to Align, so the mode
            // test passes after placement.
            return !this.mainWindowViewModel.HolderAlignmentInProgress &&
                   (this.mainViewerViewModel.AlignmentMode == AlignmentMode.Align || this.mainViewerViewModel.AlignmentMode == AlignmentMode.None ||
                    this.mainViewerViewModel.AlignmentMode == AlignmentMode.Holder) &&
                   this.AlignmentPoint1Enabled && this.AlignmentPoint2Enabled;
        }

        public IMapsCommand CancelAlignCommand { get; }

        private bool CanCancelAlignCommandExecute()
        {
            // Cancel becomes available as soon as either point is placed.
            return this.AlignmentPoint1Enabled || this.AlignmentPoint2Enabled;
        }
        protected void PlacePoint1a(object cmdParam)
        {
            // The command parameter is cast to string, so a non-string argument throws
            // InvalidCastException here. The parsed X and Y become the viewer point.
            var parameter = this.ParseCommandParameter((string)cmdParam);
            var positionPoint1 = new Point(parameter.X, parameter.Y);
            this.mainViewerViewModel.AlignmentPoint1 = positionPoint1;
            this.AlignmentPoint1Enabled = true;
            this.mainViewerViewModel.AlignmentPoint1Enabled = true;

            // Saves the viewer's mode only when it isn't already Align. Otherwise placing the
            // second point would overwrite the saved mode with Align; for example, starting from
            // None keeps None saved.
            this.previousAlignmentMode = this.mainViewerViewModel.AlignmentMode != AlignmentMode.Align ? this.mainViewerViewModel.AlignmentMode : this.previousAlignmentMode;
            this.mainViewerViewModel.AlignmentMode = AlignmentMode.Align;

            // Records the current stage angle as the baseline for RotatePoints. Without a manager
            // the baseline is zero.
            this.previousAngle = this.perseusApplication.ActiveMicroscopeManager != null ? this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity() : new Angle(0);
            this.UpdateState();
            // Prompts only when this placement completes the pair. Re-placing a point while the
            // other is still placed prompts again.
            if (this.BothPointsPlaced())
            {
                this.PromptToAlign();
            }
        }

        protected void PlacePoint2a(object cmdParam)
        {
            // Same steps as PlacePoint1a, applied to the second point.
            var parameter = this.ParseCommandParameter((string)cmdParam);
            var positionPoint2 = new Point(parameter.X, parameter.Y);
            this.mainViewerViewModel.AlignmentPoint2 = positionPoint2;
            this.AlignmentPoint2Enabled = true;
            this.mainViewerViewModel.AlignmentPoint2Enabled = true;

            this.previousAlignmentMode = this.mainViewerViewModel.AlignmentMode != AlignmentMode.Align ? this.mainViewerViewModel.AlignmentMode : this.previousAlignmentMode;
            this.mainViewerViewModel.AlignmentMode = AlignmentMode.Align;

            this.previousAngle = this.perseusApplication.ActiveMicroscopeManager != null ? this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity() : new Angle(0);
            this.UpdateState();
            if (this.BothPointsPlaced())
            {
                this.PromptToAlign();
            }
        }

        /// <summary>
        /// With both supported, Yes means stage rotation and No means scan rotation; otherwise Yes
        /// means the supported rotation. Any other result leaves the points in place.
        /// </summary>
        private void PromptToAlign()
        {
            Result result;
            // With both rotation kinds supported, a custom three-button dialog is built. Each
            // rotation button is enabled only if that rotation is possible right now, and its
            // tooltip explains why.
            if (this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported && this.scanRotationViewModel.ScanRotationSupported)
            {
                var stageRotationAvailable = this.perseusApplication.ActiveMicroscopeManager.CanRotateStage;
                var rotationToolTip = stageRotationAvailable
                    ? "Rotate using the stage rotation"
                    : "Stage rotation is not available at the moment";
                var scanRotationToolTip = this.scanRotationViewModel.ScanRotationEnabled
                    ? "Rotate using the scan rotation"
                    : "Scan rotation is not available at the moment";

                var messageModel = DialogFactoryService.CreateSimpleMessageBoxDialog(
                    "Rotational Alignment",
                    "Which rotation do you want to use?",
                    ButtonPreset.YesNoCancel,
                    DialogIcon.Question);
                messageModel.Buttons.Add(new ButtonViewModel(messageModel.YesCommand)
                {
                    Text = "Stage rotation",
                    IsCancel = false,
                    IsDefault = true,
                    IsEnabled = stageRotationAvailable,
                    ToolTip = rotationToolTip
                });
                messageModel.Buttons.Add(new ButtonViewModel(messageModel.NoCommand)
                {
                    Text = "Scan rotation",
                    IsCancel = false,
                    IsDefault = false,
                    IsEnabled = this.scanRotationViewModel.ScanRotationEnabled,
                    ToolTip = scanRotationToolTip
                });
                messageModel.Buttons.Add(new ButtonViewModel(messageModel.CancelCommand)
                {
                    Text = "Cancel",
                    IsCancel = true,
                    IsDefault = false,
                    IsEnabled = true,
                    ToolTip = "Cancel the rotation"
                });
                DialogService.ShowCustomDialog(messageModel);
                result = messageModel.Result;
            }
            else
            {
                // Only one rotation type is supported here, so Yes leads to that rotation and No
                // leaves the points in place.
                var dialogHeading = this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported
                    ? "Rotate stage and align points?"
                    : "Rotate scan and align points?";
                var dialogMessage =
                    this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported
                        ? "Would you like to rotate the stage and align the points?"
                        : "Would you like to set the scan rotation and align the points?";
                var messageModel = DialogFactoryService.CreateSimpleMessageBoxDialog(
                    dialogHeading,
                    dialogMessage,
                    ButtonPreset.YesNo,
                    DialogIcon.Information);

                // Single throws unless exactly one button of the YesNo preset is marked default.
                // That one button is relabelled.
                messageModel.Buttons.Single(button => button.IsDefault).Text = "Rotate and align points";
                messageModel.ShowDialog();
                result = messageModel.Result;
            }

            if (result == Result.Yes)
            {
                // The IsStageRotationSupported test picks Align for the stage button in the
                // three-button case and for the only rotation in the stage-only case.
                if (this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported)
                {
                    this.Align();
                }
                else
                {
                    this.AlignUsingScanRotation();
                }
            }
            else if (result == Result.No && this.perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported && this.scanRotationViewModel.ScanRotationSupported)
            {
                this.AlignUsingScanRotation();
            }
        }

        private bool BothPointsPlaced()
        {
            return this.AlignmentPoint1Enabled && this.AlignmentPoint2Enabled;
        }

        private void Align()
        {
            // The completion handler clears this flag again.
            this.mainWindowViewModel.AlignmentInProgress = true;

            // Refreshes the angle baseline just before the stage moves, so RotatePoints measures
            // from the current stage angle.
            this.previousAngle = this.perseusApplication.ActiveMicroscopeManager != null
               ? this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity()
               : new Angle(0);
            var alignWorker = new BackgroundWorker();
            alignWorker.DoWork += this.alignWorker_DoWork;
            alignWorker.RunWorkerCompleted += this.alignWorker_RunWorkerCompleted;
            // The argument false tells the worker to use stage rotation.
            alignWorker.RunWorkerAsync(false);
        }

        private void AlignUsingScanRotation()
        {
            // Same as Align, except it passes true to select scan rotation and leaves
            // previousAngle unchanged.
            this.mainWindowViewModel.AlignmentInProgress = true;
            var alignWorker = new BackgroundWorker();
            alignWorker.DoWork += this.alignWorker_DoWork;
            alignWorker.RunWorkerCompleted += this.alignWorker_RunWorkerCompleted;
            alignWorker.RunWorkerAsync(true);
        }

        private void alignWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a BackgroundWorker thread.
            var useScanRotation = (bool)e.Argument;
            var dy = this.mainViewerViewModel.AlignmentPoint2.Y - this.mainViewerViewModel.AlignmentPoint1.Y;
            var dx = this.mainViewerViewModel.AlignmentPoint2.X - this.mainViewerViewModel.AlignmentPoint1.X;
            // Angle of the line from point 1 to point 2 in radians, from -π to π. For example,
            // points (0,0) and (1,1) give π/4.
            var angle = Math.Atan2(dy, dx);

            // get current position points
            var position = this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSal();

            // Stays default when scan rotation isn't chosen and the stage cannot rotate.
            Position targetPosition = default;
            if (useScanRotation && this.perseusApplication.ActiveMicroscopeManager != null)
            {
                // Scan rotation leaves the stage still. The target keeps the current position, so
                // its R is the current stage angle, while the scan and the viewer are rotated by
                // the line's angle.
                targetPosition = position;
                this.scanRotationViewModel.ScanRotationAngle = new Rendario.Types.Angle(angle, Rendario.Types.AngleUnit.Radians);
                this.mainViewerViewModel.ViewerRotation = this.scanRotationViewModel.ScanRotationAngle;
            }
            else if (this.perseusApplication.ActiveMicroscopeManager != null && this.perseusApplication.ActiveMicroscopeManager.CanRotateStage)
            {
                // Rotates the stage X/Y about the origin by minus the angle in degrees, since
                // Matrix.Rotate takes degrees, and adds the angle to R. For example, π/2 turns
                // (1,0) into (0,-1) and adds 90° to R.
                var matrix = new System.Windows.Media.Matrix();
                var points = new[] { new Point(position.X.GetValue(), position.Y.GetValue()) };
                matrix.Rotate(-((180 * angle) / Math.PI));
                matrix.Transform(points);
                targetPosition = new Position(
                    new Length(points[0].X), new Length(points[0].Y), null,
                    position.R = position.R + new Angle(angle, AngleUnit.Radians), null);

                // After the move is issued, RotatePoints turns the on-screen points by the
                // difference from previousAngle to the new R and makes that R the new baseline.
                this.perseusApplication.ActiveMicroscopeManager.MoveTo(this, targetPosition.ToBaseType());
                this.RotatePoints(targetPosition.R);
            }

            // Bounds the two points and grows the box by 20% of its width and height, so a 10 by 4
            // box is inflated by 2 and 0.8. The view then takes the target's rotation.
            var fovBounds = FovRectangle.FromPointMeters(new[]
            {
                new Point(this.mainViewerViewModel.AlignmentPoint1.X, this.mainViewerViewModel.AlignmentPoint1.Y),
                new Point(this.mainViewerViewModel.AlignmentPoint2.X, this.mainViewerViewModel.AlignmentPoint2.Y)
            });
            fovBounds.Inflate(new LengthValue(fovBounds.Width.Meters * 0.20), new LengthValue(fovBounds.Height.Meters * 0.20));
            fovBounds.Angle = targetPosition.R.ToPluginType();
            this.mainViewerViewModel.CurrentFieldOfView = fovBounds;

            // Give animation some time to finish.
            System.Threading.Thread.Sleep(200);
        }

        private void alignWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            (sender as BackgroundWorker)?.Dispose();
            this.mainWindowViewModel.AlignmentInProgress = false;
            this.Close();
        }

        private void RotatePoints(Angle stageAngle)
        {
            // Rotates each placed point about the origin by previousAngle minus the new angle, in
            // degrees. For example, previous 10° and new 30° rotate by -20°.
            if (this.AlignmentPoint1Enabled || this.AlignmentPoint2Enabled)
            {
                var m = new System.Windows.Media.Matrix();
                m.Rotate(this.previousAngle.GetValue(AngleUnit.Degrees) - stageAngle.GetValue(AngleUnit.Degrees));

                if (this.AlignmentPoint1Enabled)
                {
                    var oldPointa = new[] { this.mainViewerViewModel.AlignmentPoint1 };
                    m.Transform(oldPointa);
                    this.mainViewerViewModel.AlignmentPoint1 = oldPointa[0];
                }

                if (this.AlignmentPoint2Enabled)
                {
                    var oldPointb = new[] { this.mainViewerViewModel.AlignmentPoint2 };
                    m.Transform(oldPointb);
                    this.mainViewerViewModel.AlignmentPoint2 = oldPointb[0];
                }
            }

            // The new angle becomes the baseline even when no point is placed.
            this.previousAngle = stageAngle;
        }

        private void Cancel()
        {
            this.Close();
        }

        private void Close()
        {
            // Reset runs before UpdateState so the command states see the cleared points.
            this.Reset();
            this.UpdateState();
        }

        private void Reset()
        {
            this.AlignmentPoint1Enabled = false;
            this.AlignmentPoint2Enabled = false;
            // Clears the viewer's flags alongside the local ones and returns the viewer to the
            // mode saved at placement.
            this.mainViewerViewModel.AlignmentPoint1Enabled = false;
            this.mainViewerViewModel.AlignmentPoint2Enabled = false;
            this.mainViewerViewModel.AlignmentMode = this.previousAlignmentMode;
        }
    }
}

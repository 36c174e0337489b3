/*
 * Presents one holder fiducial to the view: its reference, guide, target and initial images, its
 * offsets, zoom factors, apparent rotation and the commands that act on it. It is created either
 * from calibration or from the alignment window, and in the second case the four alignment
 * commands are forwarded to the parent alignment view model. Changes to the fiducial, the viewer
 * rotation, the stage position and the parent's holder offset are turned into property
 * notifications, with fiducial changes marshalled through the dispatcher first. Edits to the
 * target offset keep one backup so that Back can restore it. Every handler attached during
 * construction is detached again in OnDispose.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.ComponentModel;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Extensions;
using Rendario.Types;
using Rendario.Common.Quantities;
using AngleUnit = Rendario.Common.Quantities.AngleUnit;
using Length = Rendario.Types.Length;

namespace Maps.UI.ViewModels
{
	public class HolderFiducialViewModel : ViewModelBase
	{
		FiducialInfo fiducialInfo;
		/// <summary>
		/// Kept so OnDispose can detach the same handler from whichever parent constructor was
		/// used.
		/// </summary>
		INotifyPropertyChanged parent;

		private IProjectService projectService { get { return MapsServices.GetService<IProjectService>(); } }
		/// <summary>
		/// Gates ReacquireCommand; it only changes through SetCanAcquire, which also refreshes the
		/// command.
		/// </summary>
		private bool CanAcquire;
		/// <summary>
		/// When non-null, overrides the rotation computed from stage and viewer in
		/// FiducialApparentRotation.
		/// </summary>
		private double? fiducialApparentRotationAngle;
		/// <summary>
		/// Offset before the first unreverted edit; non-null means Back can run.
		/// </summary>
		private Point? backupOffset;
		private double centerZoomFactor = 20;
		private double initialZoomFactor;

		/// <summary>
		/// from calibration
		/// </summary>
		public HolderFiducialViewModel(IPerseusApplication application, HolderInitializationViewModel holderInitViewModel, ViewerControlViewModel viewerControlViewModel, FiducialInfo fiducial)
		{
			// This constructor leaves HolderAlignmentViewModel null, so the alignment-specific
			// wiring in Init is skipped.
			parent = holderInitViewModel;
			parent.PropertyChanged += ViewModel_PropertyChanged;
			Init(application, viewerControlViewModel, fiducial);
		}

        /// <summary>
        /// From alignment window
        /// </summary>
		public HolderFiducialViewModel(IPerseusApplication application, HolderAlignmentViewModel holderAlignmentViewModel, ViewerControlViewModel viewerControlViewModel, FiducialInfo fiducial)
		{
			parent = holderAlignmentViewModel;
			parent.PropertyChanged += ViewModel_PropertyChanged;
			this.HolderAlignmentViewModel = holderAlignmentViewModel;
			Init(application, viewerControlViewModel, fiducial);
		}

		/// <summary>
		/// Order matters here: LoadDefinitionParameters must set GuideImageSource before
		/// CalculateInitialZoomFactor reads it, and the commands must exist before BackupOffset is
		/// assigned, because its setter raises BackCommand's CanExecuteChanged.
		/// </summary>
		private void Init(IPerseusApplication application, ViewerControlViewModel viewerControlViewModel, FiducialInfo fiducial)
		{
			// The same action drives both commands: GotoFiducial(true) centres on the fiducial,
			// GotoFiducial(false) resets the view.
			GotoFiducialCommand = new MapsCommand(_ => GotoFiducial(true), CanGotoFiductialCommandExecute);
			ResetViewCommand = new MapsCommand(_ => GotoFiducial(false), nameof(ResetViewCommand));
			BackCommand = new MapsCommand(_ => Undo(), CanBackCommandExecute);
			ReacquireCommand = new MapsCommand(_ => Reacquire(), () => CanAcquire);

			ReacquireFiducialCommand = new MapsCommand(param => HolderAlignmentViewModel.ReacquireFiducialCommand.Execute(param), param => HolderAlignmentViewModel.ReacquireFiducialCommand.CanExecute(param), nameof(ReacquireFiducialCommand));
			SkipFiducialCommand = new MapsCommand(param => HolderAlignmentViewModel.SkipFiducialCommand.Execute(param), param => HolderAlignmentViewModel.SkipFiducialCommand.CanExecute(param), nameof(SkipFiducialCommand));
			ContinueCommand = new MapsCommand(param => HolderAlignmentViewModel.ContinueCommand.Execute(param), param => HolderAlignmentViewModel.ContinueCommand.CanExecute(param), nameof(ContinueCommand));
			AbortCommand = new MapsCommand(param => HolderAlignmentViewModel.AbortCommand.Execute(param), param => HolderAlignmentViewModel.AbortCommand.CanExecute(param), nameof(AbortCommand));
			// Only the alignment-window path has a parent whose command state must be mirrored.
			if (HolderAlignmentViewModel != null)
			{
				foreach (var command in HolderAlignmentCommands)
				{
					command.CanExecuteChanged += HolderAlignmentCommand_CanExecuteChanged;
				}
			}

			this.Application = application;
			this.fiducialInfo = fiducial;
			fiducialInfo.FiducialChanged += fiducialInfo_FiducialChanged;
			BackupOffset = null;
			// The field is still null, so this sets nothing and raises no notification; it only
			// documents the starting state.
			FiducialApparentRotation = null;
			LoadDefinitionParameters();
			LoadTargetImage();


			this.ViewerControlViewModel = viewerControlViewModel;
			this.ViewerControlViewModel.PropertyChanged += ViewerControlViewModel_PropertyChanged;
			// Without an active microscope manager there is no stage rotation to follow, and
			// FiducialApparentRotation uses the viewer rotation alone.
			if (application.ActiveMicroscopeManager != null)
			{
				application.ActiveMicroscopeManager.CurrentStagePositionChanged += ActiveMicroscopeManager_CurrentStagePositionChanged;
			}

			CalculateZoomFactor();
			CalculateInitialZoomFactor();
		}

		private IMapsCommand[] HolderAlignmentCommands => new[] { HolderAlignmentViewModel.ReacquireFiducialCommand, HolderAlignmentViewModel.SkipFiducialCommand, HolderAlignmentViewModel.ContinueCommand, HolderAlignmentViewModel.AbortCommand };

		/// <summary>
		/// The four forwarding commands ask again whether they can run whenever the alignment's commands do.
		/// </summary>
		private void HolderAlignmentCommand_CanExecuteChanged(object sender, System.EventArgs e)
		{
			ReacquireFiducialCommand.RaiseCanExecuteChanged();
			SkipFiducialCommand.RaiseCanExecuteChanged();
			ContinueCommand.RaiseCanExecuteChanged();
			AbortCommand.RaiseCanExecuteChanged();
		}

        private void ViewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
	        if (e.PropertyName == nameof(ViewerControlViewModel.ViewerRotation))
	        {
		        OnPropertyChanged(nameof(FiducialApparentRotation));
	        }		        
        }

        private void ActiveMicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(FiducialApparentRotation));			
		}

		private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HolderLocalOffset")
				OnPropertyChanged(nameof(FiducialApparentRotation));
		}


		private void fiducialInfo_FiducialChanged(object sender, FiducialChangedEventArgs e)
		{
			// The event may arrive off the UI thread, so all handling below runs through the
			// dispatcher.
			DispatcherService.BeginInvoke(() =>
			{
				// This check stands apart from the else-if chain, so a definition change reloads
				// the images and then still refreshes the commands and notifies the alignment view
				// model.
				if (e.PropertyChangedName == nameof(FiducialInfo.PluginDefinition))
				{
					LoadDefinitionParameters();
				}

				if (e.PropertyChangedName == "TargetOffset")
				{
					OnPropertyChanged(nameof(Acquired));
					OnPropertyChanged(nameof(TargetOffset));
				}
				else if (e.PropertyChangedName == "TargetImage")
				{
					LoadTargetImage();
					// need to refresh zoom information based on target image
					CalculateZoomFactor();
				}
				else if (e.PropertyChangedName == "InitialImage")
				{
					CalculateInitialZoomFactor();
					OnPropertyChanged(nameof(InitialImagePath));
					OnPropertyChanged(nameof(InitialImageSource));
				}
				else if (e.PropertyChangedName == "InitialLocationOffset")
				{
					OnPropertyChanged(nameof(InitialOffset));
				}
				// Runs for every change, since any of them may add or remove the target offset
				// that GotoFiducialCommand needs.
				UpdateState();

				HolderAlignmentViewModel?.UpdateFiducial(this, e);
			});
		}

		/// <summary>
		/// Works out the zoom from the target image's field width and the holder width. For
		/// example, a field width of 300 and a holder width of 100 give 300 / 150 = 2. With no
		/// target image the zoom falls back to 1.
		/// </summary>
		private void CalculateZoomFactor()
		{
			if (fiducialInfo.TargetImage != null)
			{
				double fieldWidth = fiducialInfo.TargetImage.HorizontalFieldWidth.RawValue;
				double holderWidth = fiducialInfo.Definition.Size.Width.RawValue;
				
				// this is not a perfect science, we try to make sure the holder is never bigger than 2/3 of the guide image
				CenterZoomFactor = fieldWidth / (holderWidth * 1.5);
			}
			else
			{
				CenterZoomFactor = 1.0;
			}
		}

		/// <summary>
		/// Compares the initial image's field width with the guide image's width in length units.
		/// For example, 1000 guide pixels of 1 µm each give 1 mm, and an initial field width of 2
		/// mm gives a zoom factor of 2. All three images must be present; otherwise the fixed value
		/// 20 is used.
		/// </summary>
		private void CalculateInitialZoomFactor()
		{
			if ((fiducialInfo.InitialImage != null)&&(GuideImageSource != null)&&(fiducialInfo.GetReferenceImage() != null))
			{
				int referenceImagePixelWidth = GuideImageSource.PixelWidth;
				Length fieldWidth = fiducialInfo.GetReferenceImage().PixelSizeWidth.ToFeiType() * referenceImagePixelWidth;
				double zoomFactor = fiducialInfo.InitialImage.HorizontalFieldWidth  / fieldWidth;
				InitialZoomFactor = zoomFactor;
			}
			else
			{
				// in this case we didn't even get an initial or guide image, just pick a number that represents nicely the holder
				InitialZoomFactor = 20;
			}
		}

		/// <summary>
		/// Returns null for a null or missing path, so callers can bind the result directly without
		/// checking.
		/// </summary>
		private BitmapSource GetBitmapSource(string imagePath)
		{
			if (imagePath == null)
			{
				return null;
			}
			if (!System.IO.File.Exists(imagePath))
			{
				return null;
			}

			// Need to set stream to temporaruly open it, so it doesn't lock the file.
			BitmapImage result = new BitmapImage();
			using (FileStream imageFileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
			{
				result.BeginInit();
				result.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
				// OnLoad reads the whole stream during EndInit, which is why the stream can be
				// closed as soon as the using block ends.
				result.CacheOption = BitmapCacheOption.OnLoad; //load the image immediately.
				result.StreamSource = imageFileStream;
				result.EndInit();
			}
			// Avoid XPS rendering for JPG2000 images. Work around for the ruiControlSdk issue writing JPG2000 tif images
			return result.Recode();
		}

		public FiducialInfo Fiducial
		{
			get
			{
				return fiducialInfo;
			}
		}

		IPerseusApplication Application
		{
			get;
			set;
		}

		HolderAlignmentViewModel HolderAlignmentViewModel
		{
			get;
			set;
		}

		ViewerControlViewModel ViewerControlViewModel
		{
			get;
			set;
		}

		public string DisplayName
		{
			get { return fiducialInfo.Name; }
		}

		public ImageSource TargetImageSource
        {
			get { return Get<ImageSource>(); }
			set { Set(value); }
        }

		public BitmapSource ReferenceImageSource
        {
			get { return Get<BitmapSource>(); }
			set { Set(value); }
        }

		public BitmapSource GuideImageSource
        {
			get { return Get<BitmapSource>(); }
			set { Set(value); }
        }

		public Point? GuideOffset
        {
			get { return Get<Point?>(); }
			set { Set(value); }
        }

		public string TargetImagePath
        {
			get
			{
				// Resolved against the current project folder on each read, so it follows a
				// project that has moved.
				return fiducialInfo.TargetImage?.GetFullImagePath(projectService.CurrentProject.FileSystemLocation);
			}
        }

		/// <summary>
		/// Loads image, offsets required by guidance.
		/// </summary>
		private void LoadDefinitionParameters()
        {
			// Either image can end up null when its path is missing, and bindings then show
			// nothing.
			ReferenceImageSource = GetBitmapSource(fiducialInfo.GetReferenceImage()?.FilePath);
			GuideImageSource = GetBitmapSource(fiducialInfo.GetGuidanceImagePath());
			if (GuideImageSource != null)
			{
				Point guideLocationOffset = fiducialInfo.GetGuidanceImageLocationOffset();
				// Converts the pixel offset into a fraction of the guide image size. For example,
				// (50, 25) on a 200×100 image becomes (0.25, 0.25).
				GuideOffset = new Point(guideLocationOffset.X / GuideImageSource.PixelWidth, guideLocationOffset.Y / GuideImageSource.PixelHeight);
			}
		}

		private void LoadTargetImage()
		{
			// need to dispatch that since this happens on the microscope thread
			DispatcherService.BeginInvoke(() => TargetImageSource = GetBitmapSource(TargetImagePath));
		}

		/// <summary>
		/// Gives the fiducial's angle in degrees as it appears on screen, built from the stage R
		/// plus the viewer rotation. If the stage has no R, the viewer rotation alone is used. An
		/// explicitly set value takes precedence until it is set back to null.
		/// </summary>
		public double? FiducialApparentRotation
		{
			get
			{
				if (fiducialApparentRotationAngle.HasValue)
				{
					return fiducialApparentRotationAngle.Value;
				}

				return (Application.ActiveMicroscopeManager?.CurrentStagePosition.R != null) ? Fiducial.GetFiducialAngle(Application.ActiveMicroscopeManager.CurrentStagePosition.R.Value.ToQuantity() + this.ViewerControlViewModel.ViewerRotation.ToQuantity()).GetValue(AngleUnit.Degrees) : Fiducial.GetFiducialAngle(this.ViewerControlViewModel.ViewerRotation.ToQuantity()).GetValue(AngleUnit.Degrees);
			}
			set
			{
				if (fiducialApparentRotationAngle != value)
				{
					fiducialApparentRotationAngle = value;
					OnPropertyChanged(nameof(FiducialApparentRotation));
				}
			}
		}

		private Point? BackupOffset
		{
			get
			{
				return backupOffset;
			}
			set
			{
				backupOffset = value;
				BackCommand.RaiseCanExecuteChanged();
			}
		}

		public bool IsSelected 
		{
			get
			{
				return fiducialInfo.IsSelected;
			}
			set
			{
				if (fiducialInfo.IsSelected != value)
				{
					fiducialInfo.IsSelected = value;
					OnPropertyChanged(nameof(IsSelected));
				}
			}
		}

		/// <summary>
		/// Does not raise its own notification; the fiducial's change event, handled in
		/// fiducialInfo_FiducialChanged, raises TargetOffset and Acquired.
		/// </summary>
		public Point? TargetOffset
		{
			get
			{
				return fiducialInfo.TargetOffset;
			}
			set
			{
				// Only the first edit is backed up, so repeated edits all undo back to the offset
				// that existed before the first one.
				if (BackupOffset == null)
				{
					BackupOffset = fiducialInfo.TargetOffset;
				}
				fiducialInfo.SetTargetLocationOffset(value);
			}
		}

		public string LastImagePath
        {
			get
            {
				return fiducialInfo.FiducialImageLayer?.GetFullImagePath(projectService.CurrentProject.FileSystemLocation);
			}
        }

		public Point? LastOffset
        {
			get
			{
				return fiducialInfo.LastLocationOffset;
			}
        }

		public string InitialImagePath
		{
			get
			{
				return fiducialInfo.InitialImage?.GetFullImagePath(projectService.CurrentProject.FileSystemLocation);
			}
		}

		public ImageSource InitialImageSource
		{
			get
			{
				// Decodes the file on every read instead of caching it; the fiducial's
				// initial-image change notifies this property so the view re-reads it.
				return GetBitmapSource(InitialImagePath);
			}
		}

		public Point? InitialOffset
        {
			get
            {
				return fiducialInfo.InitialLocationOffset;
            }
        }

		public Visibility FiducialVisible
		{
			get
			{
				if (!fiducialInfo.Initialized)  // showing dimmed "?" image
				{
					return Visibility.Hidden;
				}
				else
				{
					return Visibility.Visible;
				}
			}
		}

		public bool Acquired
		{
			get
			{
				// A fiducial counts as acquired as soon as it has a target offset, whatever that
				// offset's value.
				return TargetOffset != null;
			}
		}

		public void SetCanAcquire(bool canAcquire)
		{
			CanAcquire = canAcquire;
			ReacquireCommand.RaiseCanExecuteChanged();
		}

		private void UpdateState()
		{
			GotoFiducialCommand.RaiseCanExecuteChanged();
		}

		private bool centerOnFidcuial;
		public bool CenterOnFiducial
		{
			get
			{
				return centerOnFidcuial;
			}
			set
			{
				centerOnFidcuial = value;
				OnPropertyChanged(nameof(CenterOnFiducial));
			}
		}

		public double CenterZoomFactor
		{
			get
			{
				return centerZoomFactor;
			}
			set
			{
				centerZoomFactor = value;
				OnPropertyChanged(nameof(CenterZoomFactor));
			}
		}

		public double InitialZoomFactor
		{
			get
			{
				return initialZoomFactor;
			}
			set
			{
				initialZoomFactor = value;
				OnPropertyChanged(nameof(InitialZoomFactor));
			}
		}

		public IMapsCommand GotoFiducialCommand { get; private set; }

		private bool CanGotoFiductialCommandExecute()
		{
			return fiducialInfo.TargetOffset != null;
		}

		public IMapsCommand ResetViewCommand { get; private set;}

		public IMapsCommand BackCommand { get; private set; }
		private bool CanBackCommandExecute()
		{
			return backupOffset != null;
		}

		public IMapsCommand ReacquireCommand { get; private set; }

		public IMapsCommand ReacquireFiducialCommand { get; private set; }
		public IMapsCommand SkipFiducialCommand { get; private set; }
		public IMapsCommand ContinueCommand { get; private set; }
		public IMapsCommand AbortCommand { get; private set; }

		public void GotoFiducial(bool param)
		{
			// Writing the opposite value first makes the view see a switch to param even when the
			// property already held param.
			CenterOnFiducial = !param;
			CenterOnFiducial = param;
		}

		/// <summary>
		/// Restores the offset from before the first edit and clears the backup, which disables
		/// Back until the next edit. TargetOffset is notified here directly as well.
		/// </summary>
		public void Undo()
		{
			fiducialInfo.SetTargetLocationOffset(BackupOffset);
			BackupOffset = null;
			OnPropertyChanged(nameof(TargetOffset));
		}

		public void Reacquire()
		{
			// Uses the alignment view model's acquire command with this fiducial as its parameter.
			HolderAlignmentViewModel.AcquireFiducialCommand.Execute(fiducialInfo);
		}

		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				// Each unsubscription matches one made in a constructor or in Init, so a disposed
				// instance no longer receives those events.
				fiducialInfo.FiducialChanged -= fiducialInfo_FiducialChanged;
				ViewerControlViewModel.PropertyChanged -= ViewerControlViewModel_PropertyChanged;
				parent.PropertyChanged -= ViewModel_PropertyChanged;
				if (Application.ActiveMicroscopeManager != null)
				{
					Application.ActiveMicroscopeManager.CurrentStagePositionChanged -= ActiveMicroscopeManager_CurrentStagePositionChanged;
				}
				if (HolderAlignmentViewModel != null)
				{
					foreach (var command in HolderAlignmentCommands)
					{
						command.CanExecuteChanged -= HolderAlignmentCommand_CanExecuteChanged;
					}
				}
			}
			base.OnDispose(disposing);
		}
	}
}

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.UI.Models;
using Rendario.Imaging.Wpf;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.UI.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;

namespace Maps.UI.ViewModels
{
    public abstract class ViewModelBase : Maps.Plugins.ViewModels.ViewModelBase
    {
        /// <summary>
        /// Resolved from the service locator on every access rather than cached, so it can return
        /// null when no dialog service is registered.
        /// </summary>
        protected IDialogService DialogService
        {
            get
            {
                return MapsServices.GetService<IDialogService>();
            }
        }

        protected Maps.Plugins.Interfaces.Services.DialogFactoryService.IDialogFactoryService DialogFactoryService
        {
            get
            {
                return MapsServices.GetService<Maps.Plugins.Interfaces.Services.DialogFactoryService.IDialogFactoryService>();
            }
        }

        /// <summary>
        /// Also looked up on every access. Synchronize and Asynchronize check it for null before
        /// they use it.
        /// </summary>
        protected Maps.Plugins.Interfaces.Services.IDispatcherService DispatcherService
        {
            get
            {
                return MapsServices.GetService<Maps.Plugins.Interfaces.Services.IDispatcherService>();
            }
        }

        /// <summary>
        /// Static, so every view model reads and writes the same splash screen instance.
        /// </summary>
        public static SplashScreenViewModel SplashScreen { get; set; }

        /// <summary>
        /// All events on this class are static. One subscriber receives requests raised by every
        /// view model instance, and the sender argument tells the instances apart.
        /// </summary>
        public static event EventHandler<ShowStitchingOptionsEventArgs> StitchingOptionsPrompted;
        public class ShowStitchingOptionsEventArgs : EventArgs
        {
            public StitchingOptionsViewModel ViewModel { get; set; }
            public PromptResult PromptResult { get; set; }
        }
        /// <summary>
        /// The handler must fill in PromptResult synchronously inside Invoke. If no handler is
        /// attached, the default PromptResult value comes back.
        /// </summary>
        protected PromptResult ShowStitchingOptions(StitchingOptionsViewModel stitchingViewModel)
        {
            var eventArgs = new ShowStitchingOptionsEventArgs() { ViewModel = stitchingViewModel };
            StitchingOptionsPrompted?.Invoke(this, eventArgs);
            return eventArgs.PromptResult;
        }

        public static event EventHandler<CreateAnnotationEventArgs> CreateAnnotationPrompted;
        public class CreateAnnotationEventArgs : EventArgs
        {
            public CreateAnnotationViewModel ViewModel { get; set; }
            public PromptResult PromptResult { get; set; }
        }
        /// <summary>
        /// Same synchronous contract as ShowStitchingOptions: the handler writes PromptResult
        /// before Invoke returns.
        /// </summary>
        protected PromptResult ShowCreateAnnotation(CreateAnnotationViewModel createAnnotationViewModel)
        {
            var eventArgs = new CreateAnnotationEventArgs() { ViewModel = createAnnotationViewModel };
            CreateAnnotationPrompted?.Invoke(this, eventArgs);
            return eventArgs.PromptResult;
        }

        public static event EventHandler<MipOptionssEventArgs> MipOptionsPrompted;
        public class MipOptionssEventArgs : EventArgs
        {
            public MipViewModel ViewModel { get; set; }
            public PromptResult PromptResult { get; set; }
        }
        /// <summary>
        /// With no subscriber, the default PromptResult is returned and the dialog is never shown.
        /// </summary>
        protected PromptResult ShowMipOptions(MipViewModel mipViewModel)
        {
            var eventArgs = new MipOptionssEventArgs() { ViewModel = mipViewModel };
            MipOptionsPrompted?.Invoke(this, eventArgs);
            return eventArgs.PromptResult;
        }

        public static event EventHandler<ZPlaneSelectEventArgs> ZPlaneSelectDialogPrompted;
        public class ZPlaneSelectEventArgs : EventArgs
        {
            public ZPlaneSelectViewModel ViewModel { get; set; }
            public PromptResult PromptResult { get; set; }
        }
        /// <summary>
        /// The result is only valid if a handler set it during Invoke.
        /// </summary>
        protected PromptResult ShowZPlaneSelectDialog(ZPlaneSelectViewModel viewModel)
        {
            var eventArgs = new ZPlaneSelectEventArgs { ViewModel = viewModel };
            ZPlaneSelectDialogPrompted?.Invoke(this, eventArgs);
            return eventArgs.PromptResult;
        }

        /// <summary>
        /// The handler must set Solution before returning. With no subscriber, the default
        /// DuplicateProjectSolution value is returned.
        /// </summary>
        protected DuplicateProjectSolution PromptForDuplicateProjectSolution(bool fromSameLocation)
        {
            var args = new DuplicateProjectEventArgs(fromSameLocation);
            DuplicateProjectPrompt?.Invoke(this, args);
            return args.Solution;
        }

        public static bool UseTopMostDialogs = true;

        /// <summary>
        /// Runs the delegate through the dispatcher's Invoke, so callers should expect it to wait
        /// for the delegate. It throws when no dispatcher service is registered.
        /// </summary>
        protected void Synchronize(Delegate method, params object[] args)
        {
            if (DispatcherService == null)
            {
                throw new InvalidOperationException();
            }

            DispatcherService.Invoke(method, args);
        }

        /// <summary>
        /// Queues the delegate through BeginInvoke and returns without waiting. It throws when no
        /// dispatcher service is registered.
        /// </summary>
        protected void Asynchronize(Delegate method, params object[] args)
        {
            if (DispatcherService == null)
            {
                throw new InvalidOperationException();
            }

            DispatcherService.BeginInvoke(method, args);
        }

        public class SynchronizeEventArgs : EventArgs
        {
            public SynchronizeEventArgs()
            {
                Async = false;
            }

            public Delegate Method { get; set; }
            public object[] Args { get; set; }
            public bool Async { get; set; }
        }

        #region Parse Delegates

        /// <summary>
        /// Parse the stage position from the standard Perseus command parameter.
        /// </summary>
        /// <param name="cmd">Command-line parameter to parse</param>
        /// <returns>StagePosition object</returns>
        public static Position ParsePositionFromParameter(string cmd)
        {
            // The expected format is "x;y;r", with x and y in meters and r in degrees, for example
            // "0.001;0.002;90". A null cmd throws here. An empty cmd splits into one empty
            // element, so every coordinate stays null.
            string[] values = cmd.Split(';');

            Length? x = null;
            Length? y = null;
            Angle? r = null;

            // XYR
            if (values.Length >= 2
                && !string.IsNullOrEmpty(values[0])
                && !string.IsNullOrEmpty(values[1]))
            {
                // X and Y are set together or not at all. If either field is empty, both stay
                // null. float.Parse reads the fixed (invariant) format and throws on text that is
                // not a number.
                x = Length.FromMeters(float.Parse(values[0], CultureInfo.InvariantCulture));
                y = Length.FromMeters(float.Parse(values[1], CultureInfo.InvariantCulture));
            }
            if (values.Length >= 3
                && !string.IsNullOrEmpty(values[2]))
            {
                // A missing or empty third field leaves the rotation null while X and Y may still
                // be set.
                r = Angle.FromDegrees(float.Parse(values[2], CultureInfo.InvariantCulture));
            }

            // Z and the remaining axes are always null. Only X, Y and R come from the parameter.
            return new Position(x, y, null, r, null, null);
        }

        /// <summary>
        /// Parse SAL Position from the standard Perseus command parameters.
        /// </summary>
        /// <param name="cmd">Command-line parameter to parse</param>
        /// <param name="position">Parsed regular position</param>
        /// <param name="derotatedPosition">Parsed derotated position</param>
        public static void ParseSALPositionFromParameter(string cmd, out Rendario.Applications.SAL.Position position, out Rendario.Applications.SAL.Position derotatedPosition)
        {
            // The expected format is "x;y;r;dx;dy;dr". The first three fields give the regular
            // position and the next three give the derotated one. Either half may be empty.
            string[] values = cmd.Split(';');

            Rendario.Common.Quantities.Length x = null;
            Rendario.Common.Quantities.Length y = null;
            Rendario.Common.Quantities.Angle r = null;

            // XYR
            if (values.Length >= 2
                && !string.IsNullOrEmpty(values[0])
                && !string.IsNullOrEmpty(values[1]))
            {
                // The values are passed straight into Length with no conversion, unlike
                // ParsePositionFromParameter, which uses FromMeters.
                x = new Rendario.Common.Quantities.Length(float.Parse(values[0], CultureInfo.InvariantCulture));
                y = new Rendario.Common.Quantities.Length(float.Parse(values[1], CultureInfo.InvariantCulture));
            }
            if (values.Length >= 3
                && !string.IsNullOrEmpty(values[2]))
            {
                // it's important to preserve trailing zeros in the angle, so
                // convert to radians immediately rather than using FromDegrees
                r = new Rendario.Common.Quantities.Angle(float.Parse(values[2], CultureInfo.InvariantCulture) * Math.PI / 180.0);
            }

            position = new Rendario.Applications.SAL.Position { X = x, Y = y, R = r };

            // The locals are reset so that the derotated position does not inherit the regular
            // position's values when fields 3 to 5 are missing or empty.
            x = null;
            y = null;
            r = null;

            // XYR
            if (values.Length >= 5
                && !string.IsNullOrEmpty(values[3])
                && !string.IsNullOrEmpty(values[4]))
            {
                x = new Rendario.Common.Quantities.Length(float.Parse(values[3], CultureInfo.InvariantCulture));
                y = new Rendario.Common.Quantities.Length(float.Parse(values[4], CultureInfo.InvariantCulture));
            }
            if (values.Length >= 6
                && !string.IsNullOrEmpty(values[5]))
            {
                // it's important to preserve trailing zeros in the angle, so
                // convert to radians immediately rather than using FromDegrees
                r = new Rendario.Common.Quantities.Angle(float.Parse(values[5], CultureInfo.InvariantCulture) * Math.PI / 180.0);
            }

            // For example, "1;2;90;3;4;180" gives R = pi/2 for the regular position and R = pi for
            // the derotated one.
            derotatedPosition = new Rendario.Applications.SAL.Position { X = x, Y = y, R = r };
        }

        /// <summary>
        /// Parse a point from the standard Perseus command parameter "x;y" (as in
        /// ParsePositionFromParameter, without the rotation).
        /// </summary>
        protected Rendario.Types.PointD ParseCommandParameter(string cmd)
        {
            string[] values = cmd.Split(';');
            return new Rendario.Types.PointD(double.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture));
        }

        #endregion

        #region Events

        #region RequestShowRegistrationDialog

        /// <summary>
        /// This event is fired when someone wants to display the registration dialog.  The
        /// default task panel will respond to this event and display itself.
        /// </summary>
        public static event EventHandler<RegistrationTileEventArgs> RequestShowRegistrationDialog;

        /// <summary>
        /// Nothing happens when no handler is attached.
        /// </summary>
        protected void OnRequestShowRegistrationDialog(TileLayer currentTileLayer)
        {
            if (RequestShowRegistrationDialog != null)
            {
                RequestShowRegistrationDialog(this, new RegistrationTileEventArgs(currentTileLayer));
            }
        }

        /// <summary>
        /// Both services must be registered, or this line throws. The dialog is available only when
        /// the layer can be registered and the registration license is activated.
        /// </summary>
        protected bool CanShowRegistrationDialog(TileLayer currentTileLayer)
        {
            IRegistrationService svc = MapsServices.GetService<IRegistrationService>();
            ILicenseService licenseService = MapsServices.GetService<ILicenseService>();
            return svc.CanRegister(currentTileLayer) && licenseService.GetLicense(LicenseOptionName.Registration).IsActivated;
        }

        #endregion

        #region RequestShowUserHelp

        /// <summary>
        /// This event is fired when someone wants to display the user help
        /// window.  The main application will respond to this event and
        /// display the window.
        /// </summary>
        public static event EventHandler<ShowEventArgs> RequestShowUserHelp;

        protected void OnRequestShowUserHelp(UserHelpViewModel userHelpViewModel)
        {
            RequestShowUserHelp?.Invoke(this, new ShowEventArgs(userHelpViewModel));
        }

        #endregion

        #region RequestShowOpenProject

        /// <summary>
        /// This event is fired when someone wants to display the open project
        /// dialog. The main application will respond to this event and
        /// display the dialog.
        /// </summary>
        public static event EventHandler<ShowEventArgs> RequestShowOpenProject;
        protected void OnRequestShowOpenProject(OpenProjectViewModel requestingViewModel)
        {
            RequestShowOpenProject?.Invoke(this, new ShowEventArgs(requestingViewModel));
        }
        #endregion

        #region RequestProjectProperties

        /// <summary>
        /// This event is fired when someone wants to display the project
        /// properties panel. The main application will respond to this event
        /// and display the dialog.
        /// </summary>
        public static event EventHandler RequestProjectProperties;
        protected void OnRequestProjectProperties()
        {
            RequestProjectProperties?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region RequestShowNewProject

        /// <summary>
        /// This event is fired when someone wants to display the
        /// new project dialog. The main application will respond
        /// to this event and display the dialog.
        /// </summary>
        public static event EventHandler<ShowEventArgs> RequestShowNewProject;
        protected void OnRequestShowNewProject(NewProjectViewModel requestingViewModel = null)
        {
            RequestShowNewProject?.Invoke(this, new ShowEventArgs(requestingViewModel));
        }

        #endregion

        #region RequestShowImportProject

        /// <summary>
        /// This event is fired when someone wants to display the
        /// import project dialog. The main application will respond
        /// to this event and display the dialog.
        /// </summary>
        public static event EventHandler<ShowEventArgs> RequestShowImportProject;
        protected void OnRequestShowImportProject(ImportProjectViewModel requestingViewModel = null)
        {
            RequestShowImportProject?.Invoke(this, new ShowEventArgs(requestingViewModel));
        }

        #endregion

        #region RequestFiducialList

        /// <summary>
        /// This event is fired when someone wants to display the
        /// list of fiducials defined for a particular holder. The
        /// main application will respond
        /// to this event and display the dialog.
        /// </summary>
        public static event EventHandler RequestFiducialList;
        protected void OnRequestFiducialList()
        {
            RequestFiducialList?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region RequestRestart

        /// <summary>
        /// This event is fired when the application should restart.
        /// </summary>
        public static event EventHandler<RestartEventArgs> RequestRestart;

        protected void OnRequestRestart(RestartEventArgs restartArgs)
        {
            RequestRestart?.Invoke(this, restartArgs);
        }

        #endregion

        #region RequestAlignLayer

        /// <summary>
        /// This event is fired when someone wants to display the global alignment dialog.
        /// The main application will respond to this event and display the modal dialog.
        /// </summary>
        public static event EventHandler<AlignLayerEventArgs> RequestAlignLayer;

        /// <summary>
        /// Zero alignment points means no point count is requested, and the Points list is left
        /// null.
        /// </summary>
        public void OnRequestAlignLayer(IVisibleLayer layer)
        {
            RequestAlignLayer?.Invoke(this, new AlignLayerEventArgs(layer, 0));
        }
        public void OnRequestAlignLayer(IVisibleLayer layer, int numPoints)
        {
            RequestAlignLayer?.Invoke(this, new AlignLayerEventArgs(layer, numPoints));
        }
        /// <summary>
        /// The point count is taken from points.Count, so points must not be null.
        /// </summary>
        public void OnRequestAlignLayer(IVisibleLayer layer, IList<PointMapping> points)
        {
            RequestAlignLayer?.Invoke(this, new AlignLayerEventArgs(layer, points));
        }
        public void OnRequestAlignLayer(IVisibleLayer layer, IList<PointMapping> points, int numPoints)
        {
            RequestAlignLayer?.Invoke(this, new AlignLayerEventArgs(layer, points, numPoints));
        }

        #endregion

        #region RequestAlignTiles

        /// <summary>
        /// This event is fired when someone wants to display the align tiles dialog.
        /// The main application will respond to this event and display the modal dialog.
        /// </summary>
        public static event EventHandler<AlignTilesEventArgs> RequestAlignTiles;

		public void OnRequestAlignTiles(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            RequestAlignTiles?.Invoke(this, new AlignTilesEventArgs(tileLayer, planeIndex, selection, useAllPlanes));
        }

        #endregion

        #region RequestScreenshot

        /// <summary>
        /// This event is fired when someone wants a screenshot.
        /// The handler provides the captured bitmap in the event arguments.
        /// </summary>
        public static event EventHandler<ScreenshotRequestEventArgs> RequestScreenshot;

        /// <summary>
        /// Returns null when no handler is attached or the handler does not set Bitmap.
        /// </summary>
        public Bitmap OnRequestScreenshot()
        {
            var evtArgs = new ScreenshotRequestEventArgs();
            RequestScreenshot?.Invoke(this, evtArgs);
            return evtArgs.Bitmap;
        }

        #endregion

        #region ShowMicroscopeControlsWindow

        public static event EventHandler ShowMicroscopeControlsWindow;
        protected void OnShowMicroscopeControlsWindow()
        {
            ShowMicroscopeControlsWindow?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region HideMicroscopeControlsWindow

        public static event EventHandler HideMicroscopeControlsWindow;
        protected void OnHideMicroscopeControlsWindow()
        {
            HideMicroscopeControlsWindow?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region RequestShowZStackBrowser

        public static event EventHandler RequestShowZStackBrowser;
        protected void OnRequestShowZStackBrowser()
        {
            RequestShowZStackBrowser?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region ShowRangeEdit

        public static event EventHandler ShowRangeEdit;
        /// <summary>
        /// Forwards the caller's sender rather than this, so handlers see the control that asked
        /// for the range edit.
        /// </summary>
        protected void OnShowRangeEdit(object sender)
        {
            ShowRangeEdit?.Invoke(sender, EventArgs.Empty);
        }

        #endregion

        #region HideRangeEdit

        public static event EventHandler HideRangeEdit;
        protected void OnHideRangeEdit()
        {
            HideRangeEdit?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region ShowHolderAlignment

        public static event EventHandler ShowHolderAlignment;
        protected void OnShowHolderAlignment()
        {
            ShowHolderAlignment?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region BeforeClose

        public static event EventHandler BeforeClose;
        protected void OnBeforeClose()
        {
            BeforeClose?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region FiducialPrompt

        public static event EventHandler<FiducialPromptEventArgs> FiducialPrompt;
        protected void OnFiducialPrompt(HolderFiducialViewModel fiducialViewModel, bool retryPrompt, string infoText)
        {
            FiducialPrompt?.Invoke(this, new FiducialPromptEventArgs { FiducialViewModel = fiducialViewModel, RetryPrompt = retryPrompt, InfoText = infoText });
        }

        #endregion

        #region RequestSaveSelection

        public static event EventHandler<SaveSelectionRequestEventArgs> RequestSaveSelection;
        /// <summary>
        /// Only passes the request on. Writing the file is entirely up to the handler.
        /// </summary>
        protected void OnRequestSaveSelection(AreaSelectionEventArgs area, string filename, ImageFormat fileFormat, Size targetSize, bool addScaleBar)
        {
            RequestSaveSelection?.Invoke(this, new SaveSelectionRequestEventArgs(area, filename, fileFormat, targetSize, addScaleBar));
        }

        #endregion

        #region RequestImageFromRegion

        public static event EventHandler<RequestImageFromRegionEventArgs> RequestImageFromRegion;
        protected void OnRequestImageFromRegion(AreaSelectionEventArgs area, Size targetSize)
        {
            RequestImageFromRegion?.Invoke(this, new RequestImageFromRegionEventArgs(area, targetSize));
        }

        #endregion

        #region DuplicateProject

        public static event EventHandler<DuplicateProjectEventArgs> DuplicateProjectPrompt;

        #endregion

        #region Templates

        /// <summary>
        /// This event is fired when someone wants to display the tile template
        /// dialog.  The main application will respond to this event and
        /// display the dialog.
        /// </summary>
        public static event EventHandler ShowTemplates;

        /// <summary>
        /// This event is fired when someone wants to create a template from the
        /// active tile layer and its tiles. The project provides the template
        /// data. The application will ask the user for the template's parameters.
        /// </summary>
        public static event EventHandler<Rendario.EventArgs<TileSetTemplate>> CreateTemplate;

        protected void OnShowTemplates()
        {
            ShowTemplates?.Invoke(this, EventArgs.Empty);
        }

        protected void OnCreateTemplate(TileSetTemplate template)
        {
            CreateTemplate?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(template));
        }

        #endregion

        #region Bug Report
        /// <summary>
        /// This event is used to show the bug report dialog.
        /// </summary>
        public static event EventHandler<ShowEventArgs> RequestShowBugReport;
        protected void OnRequestShowBugReport(object requestingViewModel)
        {
            RequestShowBugReport?.Invoke(this, new ShowEventArgs(requestingViewModel));
        }

        #endregion

        #endregion

        /// <summary>
        /// Chooses the largest power of 1024 (2^40 down to 2^10) that does not exceed size. For
        /// example, 1536 becomes "1.5 KB", 5 becomes "5 B", and sizes of 1024 TB or more stay in T.
        /// </summary>
        protected string FormatByteSize(long size)
        {
            int exponent = 40;

            // Zero and negative sizes fail every test and fall through to exponent 0, so they
            // print in plain bytes.
            for (; exponent > 0; exponent -= 10)
                if (size >= (1L << exponent)) break;

            string unit;

            switch (exponent)
            {
                case 40:
                    unit = "T";
                    break;
                case 30:
                    unit = "G";
                    break;
                case 20:
                    unit = "M";
                    break;
                case 10:
                    unit = "K";
                    break;
                case 0:
                    unit = "";
                    break;

                default:
                    unit = "";
                   break;
            }

            double bytes = ((double)size) / (1L << exponent);
            // The "0.#" format rounds to at most one decimal place and drops a trailing ".0", so
            // 2048 prints as "2 KB".
            return String.Format("{0:0.#} {1}B", bytes, unit);
        }
    }
}

/*
 * Keeps a scan rotation angle in step with a scan rotation service taken from the plugin container
 * and, when linked, with the main viewer's rotation. Angles set from the UI are wrapped and
 * clamped by FitToLimits, stored, pushed to the service and, while LinkWithViewer is on, applied
 * to the viewer. Service angle events come back through
 * scanRotationManager_ScanRotationAngleChanged with inScanRotationEventHandler raised, so the new
 * value is not written back. Viewer rotations flow the other way only while linked and enabled.
 * Connection, lock and capability events mostly raise change notifications so the UI re-reads
 * ScanRotationEnabled and WarnForAngleDifference, and OnDispose undoes the constructor's
 * subscriptions.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels
{
    public class ScanRotationViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly ISystemLockService systemLockService;
        private readonly IViewerSettings viewerSettings;
        /// <summary>
        /// Null when the plugin container offers no IScanRotation; ScanRotationEnabled and
        /// ScanRotationSupported check for that and then report false.
        /// </summary>
        private readonly IScanRotation scanRotationManager;
        private readonly ViewerControlViewModel viewerViewModel;
        /// <summary>
        /// This flag is required in order to block the feedback loop of angle changes
        /// caused by observe events from the scan rotation manager.
        /// </summary>
        private volatile bool inScanRotationEventHandler;
        private Angle scanRotationAngle;
        /// <summary>
        /// Starts with both bounds null; the constructor and the limits event replace it with the
        /// service's limits, converted to Angle.
        /// </summary>
        private Limits<Angle> scanRotationLimits = new Limits<Angle>(null, null);
        private bool linkWithViewer;
        private bool use360ScanRotationFormat;

        public ScanRotationViewModel(IPerseusApplication application, ViewerControlViewModel viewerViewModel, MainWindowViewModel mainViewModel)
        {
            this.application = application;
            this.viewerViewModel = viewerViewModel;
            systemLockService = application.ServiceContainer.GetService<ISystemLockService>();

            // Rotates the viewer to the current scan angle once, without turning LinkWithViewer
            // on.
            RotateViewerCommand = new MapsCommand(delegate { viewerViewModel.RotateView(ScanRotationAngle, false); }, "RotateViewerCommand");
            viewerSettings = application.ServiceContainer.GetService<IConfigurationService>().GetSettings<IViewerSettings>();
            // Copied from the viewer settings now and refreshed later by
            // viewerSettings_PropertyChanged, which reacts only to this one property name.
            Use360ScanRotationFormat = viewerSettings.Use360ScanRotationFormat;
            viewerSettings.PropertyChanged += viewerSettings_PropertyChanged;
            viewerViewModel.MainViewerRotationAngleChangedHandler += ViewerViewModel_MainViewerRotationAngleChangedHandler;
            if (application.ActiveMicroscopeManager != null)
            {
                application.ActiveMicroscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
                systemLockService.IsLockedChanged += systemLockedService_IsLockedChanged;
            }
            scanRotationManager = application.PluginContainer.GetService<IScanRotation>();
            if (scanRotationManager != null)
            {
                scanRotationManager.ScanRotationAngleChanged += scanRotationManager_ScanRotationAngleChanged;
                scanRotationManager.CanSetScanRotationChanged += scanRotationManager_CanSetScanRotationChanged;
                scanRotationManager.ScanRotationLimitsChanged += scanRotationManager_ScanRotationLimitsChanged;
                // Limits are set before the angle so the ScanRotationAngle setter clamps the
                // service's initial angle against the service's own limits; LinkWithViewer is
                // still false here, so the viewer is not rotated yet.
                ScanRotationLimits = new Limits<Angle>(scanRotationManager.ScanRotationLimits.Min.ToRendarioType(),
                                                       scanRotationManager.ScanRotationLimits.Max.ToRendarioType());
                ScanRotationAngle = scanRotationManager.ScanRotationAngle.ToRendarioType();
            }
            else
            {
                // Assigned to the field, not the property, so no clamping, service write or
                // notification happens when there is no service.
                scanRotationAngle = Angle.Empty;
            }
            // Going through the setter, linking applies the scan limits to the viewer and rotates
            // it to the current angle; without support the link stays off.
            LinkWithViewer = ScanRotationSupported;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                viewerSettings.PropertyChanged -= viewerSettings_PropertyChanged;
                viewerViewModel.MainViewerRotationAngleChangedHandler -= ViewerViewModel_MainViewerRotationAngleChangedHandler;
                if (application.ActiveMicroscopeManager != null)
                {
                    application.ActiveMicroscopeManager.ConnectionStateChanged -= MicroscopeManager_ConnectionStateChanged;
                    systemLockService.IsLockedChanged -= systemLockedService_IsLockedChanged;
                }
                if (scanRotationManager != null)
                {
                    scanRotationManager.ScanRotationAngleChanged -= scanRotationManager_ScanRotationAngleChanged;
                    scanRotationManager.CanSetScanRotationChanged -= scanRotationManager_CanSetScanRotationChanged;
                    scanRotationManager.ScanRotationLimitsChanged -= scanRotationManager_ScanRotationLimitsChanged;
                }
            }
            base.OnDispose(disposing);
        }

        private void viewerSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Use360ScanRotationFormat")
            {
                Use360ScanRotationFormat = viewerSettings.Use360ScanRotationFormat;
            }
        }

        private void scanRotationManager_ScanRotationLimitsChanged(object sender, EventArgs e)
        {
            ScanRotationLimits = new Limits<Angle>(scanRotationManager.ScanRotationLimits.Min.ToRendarioType(),
                                                   scanRotationManager.ScanRotationLimits.Max.ToRendarioType());
        }

        private void ViewerViewModel_MainViewerRotationAngleChangedHandler(object sender, SyncViewerRotationAngleEventArgs e)
        {
            // Skipped while a service-driven angle change is being applied, since that change
            // itself rotates the viewer when linked and would otherwise be sent straight back to
            // the service.
            if (!inScanRotationEventHandler)
            {
                // Drops the link once the service stops allowing changes, so viewer rotations are
                // not forwarded to a service that cannot take them; it stays off until set again.
                LinkWithViewer = LinkWithViewer && ScanRotationEnabled;
                if (LinkWithViewer)
                {
                    // If the service then raises ScanRotationAngleChanged, the handler below takes
                    // the new value without writing it back to the service.
                    scanRotationManager.ScanRotationAngle = viewerViewModel.ViewerRotation.ToBaseType();
                }
                UpdateWarningState();
            }
        }

        private void scanRotationManager_CanSetScanRotationChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
        }

        private void scanRotationManager_ScanRotationAngleChanged(object sender, EventArgs e)
        {
            try
            {
                // Set before the property write and cleared in finally, so an exception in the
                // setter cannot leave viewer rotation events blocked.
                inScanRotationEventHandler = true;
                ScanRotationAngle = scanRotationManager.ScanRotationAngle.ToRendarioType();
            }
            finally
            {
                inScanRotationEventHandler = false;
            }
        }

        private void systemLockedService_IsLockedChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
        }

        private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
            // A changed connection can make scan rotation unsupported; the link is then cleared,
            // which also removes the viewer limits.
            LinkWithViewer = LinkWithViewer && ScanRotationSupported;
            UpdateWarningState();
        }

        private void UpdateWarningState()
        {
            OnPropertyChanged("WarnForAngleDifference");
        }

        /// <summary>
        /// Wraps the angle with NormaliseAngle and then clamps it to ScanRotationLimits; with
        /// limits of -180 to 180, an input of 370 becomes 10 and is kept, while 200 is clamped to
        /// 180.
        /// </summary>
        private Angle FitToLimits(Angle angle)
        {
            //normalise the angle to 360 degrees
            var normalisedAngle = NormaliseAngle(angle);
            if (normalisedAngle < ScanRotationLimits.Min)
            {
                return ScanRotationLimits.Min;
            }
            if (normalisedAngle > ScanRotationLimits.Max)
            {
                return ScanRotationLimits.Max;
            }
            return normalisedAngle;
        }

        private Angle NormaliseAngle(Angle angle)
        {
            // The C# remainder keeps the sign of the dividend, so -370 becomes -10 and 720 becomes
            // 0; results lie strictly between -360 and 360.
            return new Angle(angle.GetValue(AngleUnit.Degrees) % 360, AngleUnit.Degrees);
        }

        public Angle ScanRotationAngle
        {
            get { return scanRotationAngle; }
            set
            {
                // Every write is clamped first, so a value that equals the stored one after
                // clamping causes no service write, viewer rotation or notification.
                var newValue = FitToLimits(value);
                if (scanRotationAngle != newValue)
                {
                    scanRotationAngle = newValue;
                    // Inside the service event handler the value came from the service, so it is
                    // not written back to it.
                    if (!inScanRotationEventHandler)
                    {
                        scanRotationManager.ScanRotationAngle = newValue.ToBaseType();
                    }
                    if (LinkWithViewer)
                    {
                        viewerViewModel.RotateView(scanRotationAngle, false);
                    }
                    UpdateWarningState();
                    OnPropertyChanged("ScanRotationAngle");
                }
            }
        }

        public bool LinkWithViewer
        {
            get { return linkWithViewer; }
            set
            {
                if (linkWithViewer != value)
                {
                    linkWithViewer = value;
                    if (linkWithViewer)
                    {
                        // Linking makes the viewer obey the scan limits and jump to the scan
                        // angle, so both start out equal.
                        viewerViewModel.SetViewerRotationLimits(ScanRotationLimits.Min, ScanRotationLimits.Max);
                        viewerViewModel.RotateView(scanRotationAngle, false);

                    }
                    else
                    {
                        // Unlinking lifts the viewer's rotation limits entirely.
                        viewerViewModel.SetViewerRotationLimits(null, null);
                    }
                    UpdateWarningState();
                    OnPropertyChanged("LinkWithViewer");
                }
            }
        }

        public Limits<Angle> ScanRotationLimits
        {
            get
            {
                return scanRotationLimits;
            }
            private set
            {
                // Compares the bounds rather than the instance, because every caller builds a new
                // Limits object even when the values have not changed.
                if ((scanRotationLimits.Min != value.Min) || (scanRotationLimits.Max != value.Max))
                {
                    scanRotationLimits = value;
                    if (LinkWithViewer)
                    {
                        viewerViewModel.SetViewerRotationLimits(scanRotationLimits.Min, scanRotationLimits.Max);
                    }
                    OnPropertyChanged("ScanRotationLimits");
                }
            }
        }

        public bool WarnForAngleDifference
        {
            get
            {
                // Compares in degrees with a 0.01 tolerance; for example, viewer 45 and scan 44.98
                // differ by 0.02 and raise the warning.
                return Math.Abs(viewerViewModel.ViewerRotation.GetValue(AngleUnit.Degrees) - ScanRotationAngle.GetValue(AngleUnit.Degrees)) > 0.01;
            }
        }

        public bool ScanRotationEnabled
        {
            // True only when a service exists, it currently allows setting the angle and the
            // system lock service reports unlocked.
            get { return scanRotationManager != null && scanRotationManager.CanSetScanRotation && !systemLockService.IsLocked; }

        }

        public bool ScanRotationSupported
        {
            get
            {
                return scanRotationManager != null && scanRotationManager.IsScanRotationSupported;
            }
        }

        public IMapsCommand RotateViewerCommand { get; }

        public bool Use360ScanRotationFormat
        {
            get { return use360ScanRotationFormat; }
            set
            {
                if (use360ScanRotationFormat != value)
                {
                    use360ScanRotationFormat = value;
                    OnPropertyChanged("Use360ScanRotationFormat");
                }
            }
        }
    }
}

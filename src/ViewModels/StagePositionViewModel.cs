/*
 * Mirrors the active microscope manager's stage position and rotation for binding. The constructor
 * takes a converted snapshot of the position and subscribes to position, connection,
 * rotation-capability and system-lock events; OnDispose removes the same handlers. Position events
 * flow into CurrentStagePosition, which notifies both position and angle; the other events only
 * re-notify StageRotationEnabled. Writing CurrentStageAngle leaves local state unchanged and asks
 * the manager for an asynchronous move; the new angle shows up once the manager reports the moved
 * position.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Quantities;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Angle = Rendario.Common.Quantities.Angle;
using Position = Rendario.Applications.SAL.Position;

namespace Maps.UI.ViewModels
{
    public class StagePositionViewModel : ViewModelBase
    {
        #region Constructor
        public StagePositionViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            this.application = application;
            this.mainViewModel = mainViewModel;
            this.systemLockService = application.ServiceContainer.GetService<ISystemLockService>();
            // With no active manager, the position stays at its default, no events are hooked, and
            // the rotation flags read false.
            if (application.ActiveMicroscopeManager != null)
            {
                this.currentStagePosition = application.ActiveMicroscopeManager.CurrentStagePosition.ToSal();
                application.ActiveMicroscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
                application.ActiveMicroscopeManager.CurrentStagePositionChanged += MicroscopeManager_CurrentStagePositionChanged;
                systemLockService.IsLockedChanged += systemLockedService_IsLockedChanged;
                application.ActiveMicroscopeManager.CanRotateStageChanged += ActiveMicroscopeManager_CanRotateStageChanged;
            }
            else
            {
                this.currentStagePosition = default(Position);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Only an explicit dispose detaches. The handlers are taken from whichever manager is
        /// active at that moment, matching the four subscriptions made in the constructor.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing && this.application.ActiveMicroscopeManager != null)
            {
                this.application.ActiveMicroscopeManager.ConnectionStateChanged -= MicroscopeManager_ConnectionStateChanged;
                this.application.ActiveMicroscopeManager.CurrentStagePositionChanged -= MicroscopeManager_CurrentStagePositionChanged;
                systemLockService.IsLockedChanged -= systemLockedService_IsLockedChanged;
                this.application.ActiveMicroscopeManager.CanRotateStageChanged -= ActiveMicroscopeManager_CanRotateStageChanged;
            }
            base.OnDispose(disposing);
        }
        void ActiveMicroscopeManager_CanRotateStageChanged(object sender, EventArgs<bool> e)
        {
            // Connection, lock and capability changes all feed the computed StageRotationEnabled,
            // so their handlers only raise its notification.
            OnPropertyChanged("StageRotationEnabled");
        }

        void systemLockedService_IsLockedChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged("StageRotationEnabled");
        }

        void MicroscopeManager_ConnectionStateChanged(object sender, System.EventArgs e)
        {
            OnPropertyChanged("StageRotationEnabled");
        }

        void MicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            // Routing through the property gives the equality check and both notifications.
            CurrentStagePosition = e.NewPosition.ToSal();
        }
        #endregion

        #region Properties
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainViewModel;
        private readonly ISystemLockService systemLockService;

        public Position CurrentStagePosition
        {
            get { return this.currentStagePosition; }
            set
            {
                // The equality check suppresses duplicate notifications. CurrentStageAngle is
                // derived from this position, so it is notified too.
                if (this.currentStagePosition != value)
                {
                    this.currentStagePosition = value;
                    this.OnPropertyChanged("CurrentStagePosition");
                    this.OnPropertyChanged("CurrentStageAngle");
                }
            }
        }
        private Position currentStagePosition;

        public Angle CurrentStageAngle
        {
            get
            {
                // A position without a rotation component reads as an angle of zero.
                return this.CurrentStagePosition.HasR ? this.CurrentStagePosition.R : new Angle(0);
            }
            set
            {
                // Because && binds tighter than ||, a move is requested either when the position
                // has no rotation, or when it has one that differs from a non-null value.
                if (!this.currentStagePosition.HasR || this.currentStagePosition.R != value && value != null)
                {
                    if (this.application.ActiveMicroscopeManager != null)
                    {
                        // Builds a position whose only non-null argument is the requested angle.
                        var position = new Position(null, null, null, value, null);
                        // The call is not awaited, and the property itself is not updated here.
                        // CurrentStagePosition changes only when the manager raises
                        // CurrentStagePositionChanged.
                        this.application.ActiveMicroscopeManager.MoveToAsync(this, position.ToBaseType());
                    }
                }
            }
        }

        public bool StageRotationEnabled
        {
            // Rotation needs all three: a manager, an unlocked system, and the manager reporting
            // that it can rotate.
            get { return this.application.ActiveMicroscopeManager != null && !systemLockService.IsLocked && this.application.ActiveMicroscopeManager.CanRotateStage; }
        }

        public bool StageRotationSupported
        {
            get { return this.application.ActiveMicroscopeManager != null && this.application.ActiveMicroscopeManager.IsStageRotationSupported; }
        }

        #endregion
    }
}

// Stand-in for the plug-in framework's microscope: a simulated device. It connects when the core starts (unless the
// program runs as the offline viewer), raising its connection events, and nothing disconnects it; it starts with the
// stage at the origin, moves the axes it is told to (raising its position event), keeps a focus and a scan rotation
// within limits, and has two modes. Its field of view is its square frame (as wide as the live image: 512 pixels of
// 1 µm) centred on the stage position, so it moves with the stage; the frame's size and the limits never change, so
// their events never fire.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Maps.Plugins.Interfaces
{
    public class MicroscopeManager : IMicroscopeManager, IMicroscopeFocus, IScanRotation, IPluginDescriptor
    {
        public static readonly Guid SimulatorPluginGuid = new Guid("5d0f3c1e-7a52-4c8e-9b61-3f2a8d4e6c10");

        private static readonly string[] Modes = { "Electron", "Optical" };

        private readonly object stageLock = new object();
        private Position position;
        private string currentMode = Modes[0];
        private Length focus = Length.FromMicrometers(0);
        private Angle scanRotation;
        private readonly Length frameWidth = Length.FromMicrometers(512);

        public MicroscopeManager()
        {
            ConnectionState = MicroscopeConnectionState.Disconnected;
            position = new Position(Length.FromMeters(0), Length.FromMeters(0), Length.FromMeters(0), Angle.FromDegrees(0), Angle.FromDegrees(0), null);
        }

        public Guid PluginGuid => SimulatorPluginGuid;

        public string MicroscopeModel => "Simulated microscope";

        public Version MicroscopeVersion { get; } = new Version(1, 0);

        public bool IsConnected { get; private set; }

        public MicroscopeConnectionState ConnectionState { get; private set; }

        public string CurrentMode
        {
            get => currentMode;
            set
            {
                if (currentMode != value)
                {
                    currentMode = value;
                    CurrentModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Position CurrentStagePosition
        {
            get
            {
                lock (stageLock)
                {
                    return position;
                }
            }
        }

        /// <summary>A new rectangle of the frame at the stage position and rotation.</summary>
        public FovRectangle CurrentFov
        {
            get
            {
                Position stage = CurrentStagePosition;
                return new FovRectangle(stage.X ?? Length.FromMeters(0), stage.Y ?? Length.FromMeters(0), frameWidth, frameWidth, stage.R ?? Angle.FromDegrees(0));
            }
        }

        public bool IsStageRotationSupported => true;

        public bool CanRotateStage => IsConnected;

        public bool SparseTileSetsSupported => IsConnected;

        public ObservableCollection<MicroscopeMessage> StatusList { get; } = new ObservableCollection<MicroscopeMessage>();

        public bool SupportsGlobalFocalReferencePlane => IsConnected;

        public bool IsScanRotationSupported => true;

        public bool CanSetScanRotation => IsConnected;

        public Angle ScanRotationAngle
        {
            get => scanRotation;
            set
            {
                double degrees = Math.Max(ScanRotationLimits.Min.Degrees, Math.Min(ScanRotationLimits.Max.Degrees, value.Degrees));
                if (degrees != scanRotation.Degrees)
                {
                    scanRotation = Angle.FromDegrees(degrees);
                    ScanRotationAngleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Limits<Angle> ScanRotationLimits { get; } = new Limits<Angle>(Angle.FromDegrees(-180), Angle.FromDegrees(180));

        /// <summary>The focus distance the focus steps move by.</summary>
        public Length FocusStep { get; set; } = Length.FromMicrometers(1);

        public event EventHandler IsConnectedChanged;

        public event EventHandler ConnectionStateChanged;

        public event EventHandler CurrentModeChanged;

        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        public event EventHandler<HfwChangedEventArgs> HfwChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<EventArgs<bool>> CanRotateStageChanged
        {
            add { }
            remove { }
        }

        public event EventHandler SparseTileSetsSupportChanged
        {
            add { }
            remove { }
        }

        public event EventHandler ScanRotationAngleChanged;

        public event EventHandler CanSetScanRotationChanged
        {
            add { }
            remove { }
        }

        public event EventHandler ScanRotationLimitsChanged
        {
            add { }
            remove { }
        }

        /// <summary>Raised when the focus changes.</summary>
        public event EventHandler<EventArgs<Length>> FocusChanged;

        /// <summary>Goes through connecting to connected.</summary>
        public void Connect()
        {
            ConnectionState = MicroscopeConnectionState.Connecting;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            IsConnected = true;
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            ConnectionState = MicroscopeConnectionState.Connected;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<string> GetAvailableModes() => new List<string>(Modes);

        public void MoveTo(object sender, Position target)
        {
            Position moved;
            lock (stageLock)
            {
                moved = new Position(target.X ?? position.X, target.Y ?? position.Y, target.Z ?? position.Z,
                    target.R ?? position.R, target.T ?? position.T, target.S ?? position.S);
                position = moved;
            }
            CurrentStagePositionChanged?.Invoke(sender, new StagePositionChangedEventArgs(moved));
        }

        public Task MoveToAsync(object sender, Position target)
        {
            return Task.Run(() => MoveTo(sender, target));
        }

        public Length GetCurrentFocus() => focus;

        public void SetCurrentFocus(object sender, Length value)
        {
            if (value != focus)
            {
                focus = value;
                FocusChanged?.Invoke(sender, new EventArgs<Length>(value));
            }
        }

        public bool CanSetFocusFromZStack(ITileLayer tileLayer) => IsConnected && tileLayer != null && tileLayer.Planes > 1;
    }
}

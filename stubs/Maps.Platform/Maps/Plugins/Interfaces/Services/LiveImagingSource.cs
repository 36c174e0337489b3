// Stand-in for the plug-in framework's live image source of the simulated microscope: while running it sends
// a blank 8-bit frame ten times a second; focus steps and auto focus set the microscope's focus, and a click in
// the image moves the stage by the offset from the image centre. While it runs, the microscope's status says so.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Rendario.Applications.Perseus.Base.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Maps.Plugins.Interfaces.Services
{
    public class LiveImagingSource : ILiveImagingSource, IDisposable
    {
        private static readonly Size FrameSize = new Size(512, 512);

        private readonly MicroscopeManager microscope;
        private readonly IntPtr frame;
        private readonly MicroscopeMessage runningStatus = new MicroscopeMessage("Live imaging", DialogIcon.Information);
        private Timer timer;
        private double minPixelFloat;
        private double maxPixelFloat = 1;
        private double gamma = 1;

        public LiveImagingSource(MicroscopeManager microscope)
        {
            this.microscope = microscope;
            frame = Marshal.AllocHGlobal(FrameSize.Width * FrameSize.Height);
            var blank = new byte[FrameSize.Width * FrameSize.Height];
            Marshal.Copy(blank, 0, frame, blank.Length);
            microscope.FocusChanged += (s, e) => FocusChanged?.Invoke(this, e);
        }

        /// <summary>Stage distance one frame pixel covers.</summary>
        public Length PixelSize { get; set; } = Length.FromMicrometers(1);

        public bool IsRunning => timer != null;

        public Length Focus => microscope.GetCurrentFocus();

        public double MinPixelFloat
        {
            get => minPixelFloat;
            set => Set(ref minPixelFloat, value, MinPixelFloatChanged);
        }

        public double MaxPixelFloat
        {
            get => maxPixelFloat;
            set => Set(ref maxPixelFloat, value, MaxPixelFloatChanged);
        }

        public double Gamma
        {
            get => gamma;
            set => Set(ref gamma, value, GammaChanged);
        }

        public double DefaultGamma => 1;

        public event EventHandler<EventArgs<bool>> IsRunningChanged;

        public event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        public event EventHandler<EventArgs<Length>> FocusChanged;

        public event EventHandler<EventArgs<double>> MinPixelFloatChanged;

        public event EventHandler<EventArgs<double>> MaxPixelFloatChanged;

        public event EventHandler<EventArgs<double>> GammaChanged;

        public event EventHandler<EventArgs<double>> DefaultGammaChanged
        {
            add { }
            remove { }
        }

        public void Start()
        {
            if (timer == null && microscope.IsConnected)
            {
                timer = new Timer(_ => SendFrame(), null, 0, 100);
                microscope.StatusList.Add(runningStatus);
                IsRunningChanged?.Invoke(this, new EventArgs<bool>(true));
            }
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
                microscope.StatusList.Remove(runningStatus);
                IsRunningChanged?.Invoke(this, new EventArgs<bool>(false));
            }
        }

        public void StepFocusUp() => microscope.SetCurrentFocus(this, Focus + microscope.FocusStep);

        public void StepFocusDown() => microscope.SetCurrentFocus(this, Focus - microscope.FocusStep);

        /// <summary>The blank sample of the simulator is sharpest at focus 0.</summary>
        public void AutoFocus() => microscope.SetCurrentFocus(this, Length.FromMeters(0));

        public void MoveWithinImage(Point pixel)
        {
            Position stage = microscope.CurrentStagePosition;
            Length dx = PixelSize * (pixel.X - FrameSize.Width / 2);
            Length dy = PixelSize * (FrameSize.Height / 2 - pixel.Y);
            microscope.MoveTo(this, new Position((stage.X ?? Length.FromMeters(0)) + dx, (stage.Y ?? Length.FromMeters(0)) + dy));
        }

        private void SendFrame()
        {
            NewFrameAvailable?.Invoke(this, new NewFrameAvailableEventArgs(frame, FrameSize, 8, FrameSize.Width, byte.MaxValue));
        }

        private void Set(ref double field, double value, EventHandler<EventArgs<double>> changed)
        {
            if (field != value)
            {
                field = value;
                changed?.Invoke(this, new EventArgs<double>(value));
            }
        }

        public void Dispose()
        {
            Stop();
            Marshal.FreeHGlobal(frame);
        }
    }
}

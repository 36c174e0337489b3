/*
 * Drives a WPF live camera view. It starts and stops an ILiveImagingSource, copies each frame the
 * source delivers into a WriteableBitmap, builds a histogram and keeps a gray display range in
 * step with the source. Frame, focus, range and gamma handlers are attached only while the source
 * reports it is running through IsRunningChanged. Frame and focus updates are invoked onto the
 * dispatcher captured at construction. The gray range is held as 16-bit GrayMin/GrayMax and
 * mirrored to the source as fractions of PixelRangeMax, and auto range overwrites it from each
 * frame's extremes. Blocking start and stop wait on one static signal for the source's
 * running-state change.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class LiveImagingViewModel : ViewModelBase
    {
        private readonly Dispatcher dispatcher;
        private readonly IMicroscopeManager microscopeManager;
        private readonly ILiveImagingSource source;
        private readonly ISystemLockService systemLockService;
        private readonly ILayoutService layoutService;

        private Histogram histogram;
        private bool autoFocusEnabled;
        private WriteableBitmap liveImageSource;
        private bool rangeEnabled;
        /// <summary>
        /// Continuous auto range is on from the start, so every frame resets GrayMin/GrayMax until
        /// a manual edit through GrayMinUserSet or GrayMaxUserSet turns it off.
        /// </summary>
        private bool autoRangeEnabled = true;
        /// <summary>
        /// One-shot request set by AutoRangeCommand and cleared by the next frame UpdateImage
        /// processes.
        /// </summary>
        private bool autoRangeOnce;
        private bool parametricHistogram;
        /// <summary>
        /// Full-scale pixel value used to turn gray levels into fractions and to scale 16-bit
        /// histogram bins; starts at 16-bit full scale and is replaced by each frame's positive
        /// PixelRangeMax.
        /// </summary>
        private double pixelRangeMax = 65535d;
        private ushort grayMax;
        private ushort grayMin;
        private Rendario.Types.Length currentFocus;
        private int pixelDepth;
        private string statusString;
        private bool saturationWarningEnabled;

        public LiveImagingViewModel(
            IMicroscopeManager microscopeManager,
            ILiveImagingSource source,
            ISystemLockService systemLockService,
            ILayoutService layoutService)
        {
            // CurrentDispatcher belongs to the constructing thread, so building this view model on
            // the UI thread is what makes the frame and focus handlers below run there.
            this.dispatcher = Dispatcher.CurrentDispatcher;
            this.microscopeManager = microscopeManager;
            this.source = source;
            this.systemLockService = systemLockService;
            this.layoutService = layoutService;

            AutoFocusCommand = new MapsCommand(_ => AutoFocus(), nameof(AutoFocusCommand));
            MoveToCommand = new MapsCommand(MoveTo, nameof(MoveToCommand));
            AutoRangeCommand = new MapsCommand(_ => AutoRangeOnce(), nameof(AutoRangeCommand));
            StepFocusUpCommand = new MapsCommand(_ => StepFocusUp(), nameof(StepFocusUpCommand));
            StepFocusDownCommand = new MapsCommand(_ => StepFocusDown(), nameof(StepFocusDownCommand));

            // grayMin is already 0, so this assignment changes nothing; GrayMax = 32000 does run
            // its setter, which with a source present may push 32000 / 65535 ≈ 0.4883 to
            // source.MaxPixelFloat.
            GrayMin = 0;
            GrayMax = 32000;
            RangeEnabled = true;
            PixelDepth = 16;
            SaturationWarningEnabled = true;

            // Only the running-state event is attached here; the per-frame, range and gamma
            // handlers are added in StartInternal when the source reports it started, and removed
            // in StopInternal.
            if (source != null)
            {
                source.IsRunningChanged += source_IsRunningChanged;
            }

            BeforeClose += LiveImagingViewModel_BeforeClose;
        }

        /// <summary>
        /// RtlMoveMemory copies length bytes from source to destination and tolerates overlapping
        /// ranges.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Every source handler is detached, including ones StartInternal may never have
                // added. Because IsRunningChanged is detached before StopLiveImaging, the stop
                // that follows no longer reaches source_IsRunningChanged, so ReturnFromLayout is
                // not called from here.
                if (source != null)
                {
                    source.IsRunningChanged -= source_IsRunningChanged;
                    source.NewFrameAvailable -= source_NewFrameAvailable;
                    source.FocusChanged -= source_FocusChanged;
                    source.MinPixelFloatChanged -= source_PixelFloatChanged;
                    source.MaxPixelFloatChanged -= source_PixelFloatChanged;
                    source.DefaultGammaChanged -= source_DefaultGammaChanged;
                    source.GammaChanged -= source_GammaChanged;
                }

                BeforeClose -= LiveImagingViewModel_BeforeClose;
                systemLockService.IsLockedChanged -= systemLockService_IsLockedChanged;
                StopLiveImaging(false);
            }

            base.OnDispose(disposing);
        }

        private void LiveImagingViewModel_BeforeClose(object sender, EventArgs e)
        {
            StopLiveImaging(false);
        }

        /// <summary>
        /// The blocking variants wait up to ten seconds for the source to report the new running
        /// state; the others return once Stop or Start returns.
        /// </summary>
        public void StopLiveImagingAndWait()
        {
            StopLiveImaging(true);
        }

        public void StopLiveImaging()
        {
            StopLiveImaging(false);
        }

        public void StartLiveImagingAndWait()
        {
            StartLiveImaging(true);
        }

        public void StartLiveImaging()
        {
            StartLiveImaging(false);
        }

        /// <summary>
        /// Static, so one AutoResetEvent is shared by every instance and by both blocking start and
        /// blocking stop; a Set wakes one waiter and resets itself.
        /// </summary>
        private static readonly AutoResetEvent LockReleasedSignal = new AutoResetEvent(false);

        /// <summary>
        /// Sets the shared signal only when the source reports it is no longer running; it is
        /// attached only for the duration of a blocking stop.
        /// </summary>
        private readonly EventHandler<EventArgs<bool>> lockReleased =
            (o, e) =>
            {
                if (!e.Data)
                {
                    LockReleasedSignal.Set();
                }
            };

        private void StopLiveImaging(bool wait)
        {
            // Does nothing when there is no source or it is already stopped, so a waiting caller
            // returns at once in that case.
            if (source != null && source.IsRunning)
            {
                if (wait)
                {
                    // Reset comes before subscribing so a signal left by an earlier call cannot
                    // end this wait early. The handler is attached before Stop so a change raised
                    // during Stop is still seen.
                    LockReleasedSignal.Reset();
                    source.IsRunningChanged += lockReleased;
                }

                source.Stop();

                if (wait)
                {
                    // Waits at most ten seconds and ignores the result, so the caller resumes
                    // after the timeout even if the source never reported stopping.
                    LockReleasedSignal.WaitOne(TimeSpan.FromSeconds(10d));
                    source.IsRunningChanged -= lockReleased;
                }
            }
        }

        /// <summary>
        /// Signals only when the running state becomes true.
        /// </summary>
        private readonly EventHandler<EventArgs<bool>> lockAcquired =
            (o, e) =>
            {
                if (e.Data)
                {
                    LockReleasedSignal.Set();
                }
            };

        /// <summary>
        /// Mirrors StopLiveImaging. It reuses the same signal, with a handler that fires only on a
        /// change to true.
        /// </summary>
        private void StartLiveImaging(bool wait)
        {
            if (source != null && !source.IsRunning)
            {
                if (wait)
                {
                    // Same order as in StopLiveImaging: clear, attach, then start, so a change
                    // raised inside Start is not lost. The ten second wait likewise returns
                    // whether or not that change arrived.
                    LockReleasedSignal.Reset();
                    source.IsRunningChanged += lockAcquired;
                }

                source.Start();

                if (wait)
                {
                    LockReleasedSignal.WaitOne(TimeSpan.FromSeconds(10d));
                    source.IsRunningChanged -= lockAcquired;
                }
            }
        }

        /// <summary>
        /// Gamma and DefaultGamma read straight from the source, so these handlers only tell
        /// bindings to read them again.
        /// </summary>
        private void source_GammaChanged(object sender, EventArgs<double> e)
        {
            OnPropertyChanged(nameof(Gamma));
        }

        private void source_DefaultGammaChanged(object sender, EventArgs<double> e)
        {
            OnPropertyChanged(nameof(DefaultGamma));
        }

        /// <summary>
        /// Switches the session. True attaches the live handlers and enters the live imaging
        /// layout; false detaches them and leaves it. Blocking start and stop see this same event
        /// through lockAcquired and lockReleased.
        /// </summary>
        private void source_IsRunningChanged(object sender, EventArgs<bool> e)
        {
            if (e.Data)
            {
                StartInternal();
                layoutService.ProceedToLayout(layoutService.LiveImagingLayout);
            }
            else
            {
                StopInternal();
                layoutService.ReturnFromLayout(layoutService.LiveImagingLayout);
            }
        }

        /// <summary>
        /// Subscribes first, then seeds the view from the source's current state. GrayMinFloat is
        /// set before GrayMaxFloat, so if the new minimum exceeds the old maximum the GrayMin
        /// setter lifts GrayMax briefly before the real maximum is applied.
        /// </summary>
        private void StartInternal()
        {
            source.NewFrameAvailable += source_NewFrameAvailable;
            source.FocusChanged += source_FocusChanged;
            source.MinPixelFloatChanged += source_PixelFloatChanged;
            source.MaxPixelFloatChanged += source_PixelFloatChanged;
            source.DefaultGammaChanged += source_DefaultGammaChanged;
            source.GammaChanged += source_GammaChanged;

            systemLockService.IsLockedChanged += systemLockService_IsLockedChanged;

            // With PixelRangeMax 65535, a MinPixelFloat of 0.5 gives 32767.5, which
            // Convert.ToUInt16 rounds to the even 32768. The setter then compares the slightly
            // different fraction with the source's through DoubleEqualsWithDelta before writing
            // anything back.
            GrayMinFloat = source.MinPixelFloat;
            GrayMaxFloat = source.MaxPixelFloat;
            OnPropertyChanged(nameof(DefaultGamma));
            OnPropertyChanged(nameof(Gamma));
            CurrentFocus = source.Focus.ToRendarioType();

            AutoFocusEnabled = !systemLockService.IsLocked;
        }

        private void StopInternal()
        {
            // Auto focus is turned off first; while stopped, lock changes cannot turn it back on
            // because IsLockedChanged is detached below.
            AutoFocusEnabled = false;

            source.NewFrameAvailable -= source_NewFrameAvailable;
            source.FocusChanged -= source_FocusChanged;
            source.MinPixelFloatChanged -= source_PixelFloatChanged;
            source.MaxPixelFloatChanged -= source_PixelFloatChanged;
            source.DefaultGammaChanged -= source_DefaultGammaChanged;
            source.GammaChanged -= source_GammaChanged;

            systemLockService.IsLockedChanged -= systemLockService_IsLockedChanged;
        }

        public Percentage HistogramPercentage { get; set; }

        /// <summary>
        /// Auto focus is offered only while the system is unlocked; this handler is attached only
        /// while the source is running.
        /// </summary>
        private void systemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            AutoFocusEnabled = !systemLockService.IsLocked;
        }

        /// <summary>
        /// Serves both the min and max change events and rereads both values from the source
        /// instead of using e.Data. Unlike the focus and frame events, it runs on the raising
        /// thread with no dispatcher call.
        /// </summary>
        private void source_PixelFloatChanged(object sender, EventArgs<double> e)
        {
            GrayMinFloat = source.MinPixelFloat;
            GrayMaxFloat = source.MaxPixelFloat;
        }

        private void source_FocusChanged(object sender, EventArgs<Rendario.Applications.Perseus.Base.Types.Length> e)
        {
            // The Perseus Length is converted to the Rendario type on the raising thread, then
            // CurrentFocus is set on the dispatcher thread while the raiser blocks in Invoke.
            dispatcher.Invoke(new Action<Rendario.Types.Length>(UpdateFocus), e.Data.ToRendarioType());
        }

        private void UpdateFocus(Rendario.Types.Length focus)
        {
            CurrentFocus = focus;
        }

        private void source_NewFrameAvailable(object sender, NewFrameAvailableEventArgs e)
        {
            // Runs UpdateImage on the dispatcher at Send priority, ahead of queued work, and
            // blocks the raising thread while it does, with a one second timeout on the call.
            dispatcher.Invoke(DispatcherPriority.Send, TimeSpan.FromSeconds(1d), (Action<NewFrameAvailableEventArgs>)UpdateImage, e);
        }

        private void UpdateImage(NewFrameAvailableEventArgs e)
        {
            try
            {
                // A zero or negative range from the source keeps the previous PixelRangeMax.
                if (e.PixelRangeMax > 0)
                {
                    PixelRangeMax = e.PixelRangeMax;
                }

                // The bitmap is rebuilt only on first use or when the frame size or depth changes;
                // otherwise every frame reuses the same back buffer.
                if (liveImageSource == null || liveImageSource.PixelWidth != e.PixelSize.Width ||
                    liveImageSource.PixelHeight != e.PixelSize.Height || e.PixelDepth != PixelDepth)
                {
                    var pixelFormat = PixelFormats.Gray8;
                    BitmapPalette pal = null;

                    // 16-bit frames use Bgra32, four bytes a pixel, so each gray ushort has a
                    // second ushort beside it. 8-bit frames map one to one onto Gray8. Other
                    // depths throw, and the catch below logs it, so such a frame is not shown.
                    if (e.PixelDepth == 16)
                    {
                        pixelFormat = PixelFormats.Bgra32;
                    }
                    else if (e.PixelDepth == 8)
                    {
                        pixelFormat = PixelFormats.Gray8;
                    }
                    else
                    {
                        throw new NotSupportedException("Only Gray16 or Gray8 is supported for live imaging.");
                    }

                    LiveImageSource = new WriteableBitmap(e.PixelSize.Width, e.PixelSize.Height, 96d, 96d, pixelFormat, pal);
                    // PixelDepth is updated only after the bitmap exists, so the size and depth
                    // test above compares against the bitmap's format.
                    PixelDepth = e.PixelDepth;
                }

                // The back buffer is written between Lock and Unlock; AddDirtyRect over the whole
                // frame makes WPF redraw all of it once unlocked.
                liveImageSource?.Lock();

                var histogram = e.PixelDepth == 16 ? CopyNewFrame16(e) : CopyNewFrame8(e);

                // Continuous auto range or a pending one-shot request copies the frame's extremes
                // into the display range. GrayMin goes first: for a range of 0..100 and a frame
                // spanning 200..900, GrayMin = 200 lifts GrayMax to 200 through the clamp, then
                // GrayMax becomes 900. Each setter also pushes its fraction to the source.
                if (autoRangeOnce || autoRangeEnabled)
                {
                    GrayMin = histogram.PixelMin;
                    GrayMax = histogram.PixelMax;
                    autoRangeOnce = false;
                }

                liveImageSource.AddDirtyRect(new Int32Rect(0, 0, e.PixelSize.Width, e.PixelSize.Height));
                liveImageSource.Unlock();
                Histogram = histogram;
            }
            catch (Exception ex)
            {
                // Exceptions raised while building, copying or ranging the frame are logged here
                // rather than passed back through the dispatcher call.
                Log.Error("Exception in UpdateImage", ex);
            }
        }

        /// <summary>
        /// Copies a 16-bit frame row by row into the Bgra32 back buffer while tracking the raw min
        /// and max and a 256-bin histogram scaled to pixelRangeMax. Each row start comes from that
        /// buffer's own stride, with bytes halved to ushort units, so row padding on either side is
        /// skipped.
        /// </summary>
        private unsafe Histogram CopyNewFrame16(NewFrameAvailableEventArgs e)
        {
            var w = e.PixelSize.Width;
            var h = e.PixelSize.Height;
            var bufferPointer = e.Buffer;
            var bufferStride16 = e.Stride / 2;
            var backBufferStride = liveImageSource.BackBufferStride;
            ushort min = 0xFFFF;
            ushort max = 0;
            var pixelHistogram = new long[0x10000];
            var destinationPointerA = (ushort*)liveImageSource.BackBuffer.ToPointer();
            var sourcePointerA = (ushort*)bufferPointer.ToPointer();

            for (var rowIndex = 0; rowIndex < h; rowIndex++)
            {
                var sourcePointerW = sourcePointerA + bufferStride16 * rowIndex;
                var destinationPointerW = destinationPointerA + (backBufferStride / 2) * rowIndex;
                for (var columnIndex = 0; columnIndex < w; columnIndex++)
                {
                    // The raw value fills the first half of the four-byte BGRA pixel; on
                    // little-endian Windows its low byte lands in B and its high byte in G, and
                    // the 0xFFFF written below fills R and A.
                    var pixelValue = *sourcePointerW;
                    *destinationPointerW = pixelValue;

                    min = Math.Min(min, pixelValue);
                    max = Math.Max(max, pixelValue);

                    // handling pixel values over 65,535 here. ideally should be limited to 65,535 in the camera driver/API.
                    var pixelIndex = Convert.ToInt16((pixelValue / pixelRangeMax) * 255);
                    // Bins run 0..255: with pixelRangeMax 4095, a value of 2048 gives 2048 / 4095
                    // * 255 ≈ 127.5, rounded to 128. A value above pixelRangeMax lands in a higher
                    // bin: 65535 with range 4095 gives 4081. A scaled value above 32767 makes
                    // Convert.ToInt16 throw OverflowException, which ends the frame in
                    // UpdateImage's catch.
                    if (pixelIndex >= 0 && pixelIndex < 0x10000)
                    {
                        pixelHistogram[pixelIndex]++;
                    }

                    destinationPointerW++;
                    // BGRA
                    *destinationPointerW = 0xFFFF;
                    // BGRA
                    destinationPointerW++;

                    sourcePointerW++;
                }
            }

            // min and max stay at 0xFFFF and 0 if no pixel is read; the histogram spans
            // 0..e.PixelRangeMax and carries the frame's raw extremes.
            return Histogram.CreateCustomHistogram(pixelHistogram, 0, e.PixelRangeMax, min, max);
        }

        /// <summary>
        /// 8-bit version of the copy: one byte a pixel on both sides, with the same per-row stride
        /// addressing. The histogram is indexed by the raw byte, so only bins 0..255 are used.
        /// </summary>
        private unsafe Histogram CopyNewFrame8(NewFrameAvailableEventArgs e)
        {
            var w = e.PixelSize.Width;
            var h = e.PixelSize.Height;
            var bufferPointer = e.Buffer;
            var bufferStride8 = e.Stride;
            var backBufferStride = liveImageSource.BackBufferStride;
            ushort min = 0xFFFF;
            ushort max = 0;
            var pixelHistogram = new long[0x10000];
            var destinationPointerA = (byte*)liveImageSource.BackBuffer.ToPointer();
            var sourcePointerA = (byte*)bufferPointer.ToPointer();

            for (var rowIndex = 0; rowIndex < h; rowIndex++)
            {
                var sourcePointerW = sourcePointerA + bufferStride8 * rowIndex;
                var destinationPointerW = destinationPointerA + backBufferStride * rowIndex;
                for (var columnIndex = 0; columnIndex < w; columnIndex++)
                {
                    var pixelValue = *sourcePointerW;
                    *destinationPointerW = pixelValue;

                    pixelHistogram[pixelValue]++;
                    min = Math.Min(min, pixelValue);
                    max = Math.Max(max, pixelValue);

                    destinationPointerW++;
                    sourcePointerW++;
                }
            }

            return Histogram.CreateCustomHistogram(pixelHistogram, 0, e.PixelRangeMax, min, max);
        }

        public Histogram Histogram
        {
            get => histogram;
            set
            {
                if (histogram != value)
                {
                    histogram = value;
                    OnPropertyChanged(nameof(Histogram));
                }
            }
        }

        public IMapsCommand AutoFocusCommand { get; private set; }

        /// <summary>
        /// False while stopped; while running, the inverse of the system lock.
        /// </summary>
        public bool AutoFocusEnabled
        {
            get => autoFocusEnabled;
            set
            {
                if (autoFocusEnabled != value)
                {
                    autoFocusEnabled = value;
                    OnPropertyChanged(nameof(AutoFocusEnabled));
                }
            }
        }

        /// <summary>
        /// Forwards straight to the source; AutoFocusEnabled is not checked here.
        /// </summary>
        private void AutoFocus()
        {
            source.AutoFocus();
        }

        public WriteableBitmap LiveImageSource
        {
            get => liveImageSource;
            set
            {
                if (liveImageSource != value)
                {
                    liveImageSource = value;
                    OnPropertyChanged(nameof(LiveImageSource));
                }
            }
        }

        public bool RangeEnabled
        {
            get => rangeEnabled;
            set
            {
                if (rangeEnabled != value)
                {
                    rangeEnabled = value;
                    OnPropertyChanged(nameof(RangeEnabled));
                }
            }
        }

        public IMapsCommand MoveToCommand { get; private set; }

        /// <summary>
        /// Needs a microscope manager and an unlocked system. The parameter must be a boxed
        /// System.Windows.Point; coordinates are truncated toward zero, so (10.7, 3.2) becomes (10,
        /// 3) before the source moves to that spot within the image.
        /// </summary>
        private void MoveTo(object param)
        {
            if (microscopeManager != null && !systemLockService.IsLocked)
            {
                var pt = (System.Windows.Point)param;
                source.MoveWithinImage(new System.Drawing.Point((int)pt.X, (int)pt.Y));
            }
        }

        public IMapsCommand AutoRangeCommand { get; private set; }

        /// <summary>
        /// Only raises the flag; the next frame in UpdateImage applies the range and clears it, so
        /// nothing changes while no frames arrive.
        /// </summary>
        private void AutoRangeOnce()
        {
            autoRangeOnce = true;
        }

        //Don't shadow AutoRange as it's a display range semantically. From lowest grey value to max grey value in image or lowest pixel value to highest pixel value
        public bool AutoRangeEnabled
        {
            get => autoRangeEnabled;
            set
            {
                if (autoRangeEnabled != value)
                {
                    autoRangeEnabled = value;
                    OnPropertyChanged(nameof(AutoRangeEnabled));
                }
            }
        }

        public bool ParametricHistogram
        {
            get => parametricHistogram;
            set
            {
                if (parametricHistogram != value)
                {
                    parametricHistogram = value;
                    OnPropertyChanged(nameof(ParametricHistogram));
                }
            }
        }

        public IMapsCommand StepFocusUpCommand { get; }

        /// <summary>
        /// Ignored while the source is absent or stopped.
        /// </summary>
        private void StepFocusUp()
        {
            if (source != null && source.IsRunning)
            {
                source.StepFocusUp();
            }
        }

        public IMapsCommand StepFocusDownCommand { get; }

        private void StepFocusDown()
        {
            if (source != null && source.IsRunning)
            {
                source.StepFocusDown();
            }
        }

        /// <summary>
        /// The change test uses DoubleEqualsWithPrecision with precision 5 rather than ==.
        /// GrayMinFloat, GrayMaxFloat and both increments are derived from this value.
        /// </summary>
        public double PixelRangeMax
        {
            get => pixelRangeMax;
            set
            {
                if (!Common.Types.Decimal.DoubleEqualsWithPrecision(pixelRangeMax, value, 5))
                {
                    pixelRangeMax = value;
                    OnPropertyChanged(nameof(PixelRangeMax));
                }
            }
        }

        /// <summary>
        /// Keeps grayMin ≤ grayMax by pulling GrayMin down to the new maximum: a range of 500..900
        /// with its maximum set to 300 ends as 300..300. The new fraction goes to the source only
        /// when it differs from the source's by DoubleEqualsWithDelta, and all three views of the
        /// value are notified again.
        /// </summary>
        public ushort GrayMax
        {
            get => grayMax;
            set
            {
                if (grayMax != value)
                {
                    grayMax = value;
                    if (grayMin > grayMax)
                    {
                        GrayMin = grayMax;
                    }
                    if (source != null && !Common.Types.Decimal.DoubleEqualsWithDelta(GrayMaxFloat, source.MaxPixelFloat))
                    {
                        source.MaxPixelFloat = GrayMaxFloat;
                    }
                    OnPropertyChanged(nameof(GrayMax));
                    OnPropertyChanged(nameof(GrayMaxUserSet));
                    OnPropertyChanged(nameof(GrayMaxFloat));
                }
            }
        }

        /// <summary>
        /// Bound to manual edits. It turns continuous auto range off first so later frames keep the
        /// user's value; a one-shot request already made through AutoRangeCommand still applies on
        /// the next frame.
        /// </summary>
        public ushort GrayMaxUserSet
        {
            get => GrayMax;
            set
            {
                AutoRangeEnabled = false;
                GrayMax = value;
            }
        }

        /// <summary>
        /// Maximum as a fraction of PixelRangeMax: 32000 of 65535 reads as about 0.4883. Setting
        /// multiplies back and rounds with Convert.ToUInt16, which throws OverflowException if the
        /// rounded product is outside 0..65535.
        /// </summary>
        public double GrayMaxFloat
        {
            get => (double)GrayMax / PixelRangeMax;
            set => GrayMax = Convert.ToUInt16(value * PixelRangeMax);
        }

        /// <summary>
        /// Mirror of GrayMax: raising the minimum above the maximum pushes GrayMax up to meet it,
        /// so 100..400 with its minimum set to 700 ends as 700..700.
        /// </summary>
        public ushort GrayMin
        {
            get => grayMin;
            set
            {
                if (grayMin != value)
                {
                    grayMin = value;
                    if (grayMin > grayMax)
                    {
                        GrayMax = grayMin;
                    }
                    if (source != null && !Common.Types.Decimal.DoubleEqualsWithDelta(GrayMinFloat, source.MinPixelFloat))
                    {
                        source.MinPixelFloat = GrayMinFloat;
                    }
                    OnPropertyChanged(nameof(GrayMin));
                    OnPropertyChanged(nameof(GrayMinUserSet));
                    OnPropertyChanged(nameof(GrayMinFloat));
                }
            }
        }
        /// <summary>
        /// Same as GrayMaxUserSet for the lower bound.
        /// </summary>
        public ushort GrayMinUserSet
        {
            get => GrayMin;
            set
            {
                AutoRangeEnabled = false;
                GrayMin = value;
            }
        }

        /// <summary>
        /// Inverse of GrayMaxFloat for the minimum, with the same rounding and overflow behaviour.
        /// </summary>
        public double GrayMinFloat
        {
            get => (double)GrayMin / PixelRangeMax;
            set => GrayMin = Convert.ToUInt16(value * PixelRangeMax);
        }

        /// <summary>
        /// Step sizes of 1% and 10% of full scale, floored: 655 and 6553 at 65535, 40 and 409 at
        /// 4095.
        /// </summary>
        public ushort GraySmallIncrement => Convert.ToUInt16(Math.Floor(0.01d * PixelRangeMax));
        public ushort GrayLargeIncrement => Convert.ToUInt16(Math.Floor(0.1d * PixelRangeMax));

        /// <summary>
        /// Set on the dispatcher thread from focus events and seeded from the source in
        /// StartInternal.
        /// </summary>
        public Rendario.Types.Length CurrentFocus
        {
            get => currentFocus;
            set
            {
                if (currentFocus != value)
                {
                    currentFocus = value;
                    OnPropertyChanged(nameof(CurrentFocus));
                }
            }
        }

        /// <summary>
        /// Reflects the depth of the current bitmap once a frame has arrived; the constructor's 16
        /// is only a starting value.
        /// </summary>
        public int PixelDepth
        {
            get => pixelDepth;
            set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged(nameof(PixelDepth));
                }
            }
        }

        public string StatusString
        {
            get => statusString;
            set
            {
                if (statusString != value)
                {
                    statusString = value;
                    OnPropertyChanged(nameof(StatusString));
                }
            }
        }

        public bool SaturationWarningEnabled
        {
            get => saturationWarningEnabled;
            set
            {
                if (saturationWarningEnabled != value)
                {
                    saturationWarningEnabled = value;
                    OnPropertyChanged(nameof(SaturationWarningEnabled));
                }
            }
        }

        /// <summary>
        /// Reads through to the source and falls back to 1 when there is none. Setting raises no
        /// notification here; while running, the source's GammaChanged handler does that.
        /// </summary>
        public double Gamma
        {
            get => source?.Gamma ?? 1d;
            set
            {
                if (source != null)
                {
                    source.Gamma = value;
                }
            }
        }
        /// <summary>
        /// Read-only, and likewise falls back to 1 without a source.
        /// </summary>
        public double DefaultGamma => source?.DefaultGamma ?? 1d;
    }
}

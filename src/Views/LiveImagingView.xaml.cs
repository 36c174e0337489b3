/*
 * A user control that shows a live bitmap and turns mouse gestures into focus and move commands,
 * which are supplied through dependency properties. Wheel events from a shared mouse hook are
 * moved onto the UI thread and step focus up or down when the pointer is inside the control. A
 * right-button drag across the image steps focus once per horizontal travel of more than 10 units.
 * A double-click scales the pointer position into the bitmap's own size and passes it to
 * MoveToCommand. The gray range, gamma, pixel depth and saturation properties have no logic in
 * this code-behind and only carry values for bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Maps.UI.Views
{
    using Maps.Plugins.ViewModels;
    using System.Windows.Data;

    public partial class LiveImagingView : UserControl
    {
        /// <summary>
        /// PropertyChanged as the default trigger means a two-way binding on this property pushes
        /// each change to its source at once, not when focus is lost.
        /// </summary>
        public static readonly DependencyProperty GrayMinFloatProperty = DependencyProperty.Register("GrayMinFloat",
            typeof(double), typeof(LiveImagingView), new FrameworkPropertyMetadata(0.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public static readonly DependencyProperty GrayMaxFloatProperty = DependencyProperty.Register("GrayMaxFloat",
            typeof(double), typeof(LiveImagingView), new FrameworkPropertyMetadata(1.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// The default 65535 equals 2^16 − 1, the largest value at the default PixelDepth of 16.
        /// </summary>
        public static readonly DependencyProperty PixelRangeMaxProperty = DependencyProperty.Register("PixelRangeMax",
            typeof(double), typeof(LiveImagingView), new FrameworkPropertyMetadata(65535.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public static readonly DependencyProperty LiveImageSourceProperty = DependencyProperty.Register("LiveImageSource",
            typeof(System.Windows.Media.Imaging.BitmapSource), typeof(LiveImagingView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty StepFocusUpCommandProperty = DependencyProperty.Register("StepFocusUpCommand",
            typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty StepFocusDownCommandProperty = DependencyProperty.Register("StepFocusDownCommand",
            typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty PixelDepthProperty = DependencyProperty.Register("PixelDepth",
            typeof(int), typeof(LiveImagingView), new UIPropertyMetadata(16));

        public static readonly DependencyProperty MoveToCommandProperty = DependencyProperty.Register("MoveToCommand",
            typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        /// <summary>
        /// The constructor replaces the null default with a command that runs DoubleClick.
        /// </summary>
        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register("DoubleClickCommand",
            typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty SaturationColorProperty = DependencyProperty.Register("SaturationColor",
            typeof(Color), typeof(LiveImagingView), new UIPropertyMetadata(Colors.Red));

        public static readonly DependencyProperty SaturationWarningEnabledProperty = DependencyProperty.Register("SaturationWarningEnabled",
            typeof(bool), typeof(LiveImagingView), new UIPropertyMetadata(false));

        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register("Gamma",
            typeof(double), typeof(LiveImagingView), new FrameworkPropertyMetadata(1.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// True only between a right-button press and its release on the image.
        /// </summary>
        private bool focusChangeActive;
        private Point focusStartPos;
        /// <summary>
        /// Position at which the last drag step fired, not the last mouse move, so small moves add
        /// up until one exceeds the threshold.
        /// </summary>
        private Point focusLastPos;

        public LiveImagingView()
        {
            this.InitializeComponent();
            this.DoubleClickCommand = new MapsCommand(o => this.DoubleClick(), "DoubleClickCommand");
            // Hook events carry a screen point, which the handler compares against the control's
            // on-screen bounds.
            Utilities.MouseHookSingleton.MouseHook.MouseWheel += this.MouseHook_MouseWheel;
        }

        private void MouseHook_MouseWheel(object sender, Utilities.MouseHook.MouseWheelEventArgs e)
        {
            // When raised off the UI thread, the same handler is queued on the dispatcher with the
            // same arguments, because IsVisible and PointToScreen need the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action<object, Utilities.MouseHook.MouseWheelEventArgs>(this.MouseHook_MouseWheel), new object[] { sender, e });
                return;
            }

            // Focus steps only when the view is shown and the wheel is over its screen
            // rectangle, so scrolling elsewhere on the desktop leaves focus alone.
            if (this.IsVisible)
            {
                // Screen corners of the control; the bounds test below includes the edges.
                Point topLeft = this.PointToScreen(new Point(0, 0));
                Point bottomRight = this.PointToScreen(new Point(this.ActualWidth, this.ActualHeight));

                if (e.Point.X >= topLeft.X &&
                    e.Point.Y >= topLeft.Y &&
                    e.Point.X <= bottomRight.X &&
                    e.Point.Y <= bottomRight.Y)
                {
                    // Only the sign of Delta matters: any positive value is one step up, and zero
                    // or negative is one step down.
                    this.StepFocus(e.Delta);
                }
            }
        }

        private void DoubleClick()
        {
            // Nothing happens when no MoveToCommand is bound or it cannot execute.
            if (this.MoveToCommand != null && this.MoveToCommand.CanExecute(null))
            {
                var p = Mouse.GetPosition(this.LiveImage);
                var source = (System.Windows.Media.Imaging.BitmapSource)this.LiveImage.Source;
                // Example: an image drawn 400 wide for a bitmap 1600 wide, clicked at X 100, gives
                // 100 × 1600 / 400 = 400 in the bitmap's Width units.
                p.X *= source.Width / this.LiveImage.ActualWidth;
                p.Y *= source.Height / this.LiveImage.ActualHeight;
                this.MoveToCommand.Execute(p);
            }
        }

        private void StepFocus(int delta)
        {
            if (delta > 0)
            {
                this.StepFocusUpCommand?.Execute(null);
            }
            else
            {
                this.StepFocusDownCommand?.Execute(null);
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right press starts a focus drag, and capture keeps moves and the release coming to
            // the image even after the pointer leaves it.
            if (e.ChangedButton == MouseButton.Right)
            {
                this.focusChangeActive = true;
                this.focusStartPos = e.GetPosition(this.LiveImage);
                this.focusLastPos = this.focusStartPos;
                this.LiveImage.CaptureMouse();
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                this.focusChangeActive = false;
                this.LiveImage.ReleaseMouseCapture();
            }
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.focusChangeActive)
            {
                var pos = e.GetPosition(this.LiveImage);

                // Vertical motion is ignored. Example: last step at X 50, a move to 61 is 11 > 10
                // and gives one step up, while a move to 60 gives none. A single fast jump of 40
                // still gives only one step.
                if (Math.Abs(pos.X - this.focusLastPos.X) > 10)
                {
                    if ((pos.X - this.focusLastPos.X) > 0)
                    {
                        this.StepFocus(1);
                    }
                    else
                    {
                        this.StepFocus(-1);
                    }

                    // The reference point moves only when a step fires.
                    this.focusLastPos = pos;
                }
            }
        }

        public double GrayMinFloat
        {
            get { return (double)this.GetValue(GrayMinFloatProperty); }
            set { this.SetValue(GrayMinFloatProperty, value); }
        }

        public double GrayMaxFloat
        {
            get { return (double)this.GetValue(GrayMaxFloatProperty); }
            set { this.SetValue(GrayMaxFloatProperty, value); }
        }

        public double PixelRangeMax
        {
            get { return (double)this.GetValue(PixelRangeMaxProperty); }
            set { this.SetValue(PixelRangeMaxProperty, value); }
        }

        public System.Windows.Media.Imaging.BitmapSource LiveImageSource
        {
            get { return (System.Windows.Media.Imaging.BitmapSource)this.GetValue(LiveImageSourceProperty); }
            set { this.SetValue(LiveImageSourceProperty, value); }
        }

        public ICommand StepFocusUpCommand
        {
            get { return (ICommand)this.GetValue(StepFocusUpCommandProperty); }
            set { this.SetValue(StepFocusUpCommandProperty, value); }
        }

        public ICommand StepFocusDownCommand
        {
            get { return (ICommand)this.GetValue(StepFocusDownCommandProperty); }
            set { this.SetValue(StepFocusDownCommandProperty, value); }
        }

        public int PixelDepth
        {
            get { return (int)this.GetValue(PixelDepthProperty); }
            set { this.SetValue(PixelDepthProperty, value); }
        }

        public ICommand MoveToCommand
        {
            get { return (ICommand)this.GetValue(MoveToCommandProperty); }
            set { this.SetValue(MoveToCommandProperty, value); }
        }

        /// <summary>
        /// Internal accessor for the command the constructor sets.
        /// </summary>
        internal ICommand DoubleClickCommand
        {
            get { return (ICommand)this.GetValue(DoubleClickCommandProperty); }
            set { this.SetValue(DoubleClickCommandProperty, value); }
        }

        public Color SaturationColor
        {
            get { return (Color)this.GetValue(SaturationColorProperty); }
            set { this.SetValue(SaturationColorProperty, value); }
        }

        public bool SaturationWarningEnabled
        {
            get { return (bool)this.GetValue(SaturationWarningEnabledProperty); }
            set { this.SetValue(SaturationWarningEnabledProperty, value); }
        }

        public double Gamma
        {
            get { return (double)this.GetValue(GammaProperty); }
            set { this.SetValue(GammaProperty, value); }
        }
    }
}

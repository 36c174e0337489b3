/*
 * Shows an image that the user can pan by dragging and zoom with the mouse wheel, and places a
 * marker at a point stored in FiducialRelativePosition. That point is relative to the image
 * centre, with each axis between -0.5 and 0.5 and Y pointing up. ResetView builds a
 * scale-then-translate transform group for the image, and Transform maps the stored point through
 * that group to set the marker's margin. Property callbacks reload the image, recentre the view
 * and switch the three commands on or off. The mouse handlers share the mousePosition, panning and
 * original fields, and a double click or PlaceFiducialCommand writes a new position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces;

namespace Maps.UI.Views
{
    public partial class FiducialControl : UserControl
    {
        /// <summary>
        /// Zoom factor used on both axes. ResetView sets it to 1, the mouse wheel keeps it at 1 or
        /// more, and CenterAndZoomOn replaces it with CenterZoomFactor.
        /// </summary>
        private double scale;
        private ScaleTransform scaleTransform;
        private TranslateTransform translateTransform;
        private TransformGroup transformGroup;
        /// <summary>
        /// True from a panning mouse down until the mouse is released or leaves the grid; only
        /// Grid_MouseMove acts on it.
        /// </summary>
        private bool panning;
        /// <summary>
        /// Position of the last mouse down of any button, in fiducialImage coordinates;
        /// PlaceFiducial reads it instead of the current pointer position.
        /// </summary>
        private Point mousePosition;
        /// <summary>
        /// Grid-space point of the previous drag step. Each move advances it, so every move applies
        /// only the distance since the last event.
        /// </summary>
        private Point original;
        private Point end;
        private Point panOffset;
        /// <summary>
        /// Translation correction from the last zoom about the cursor, already added to
        /// translateTransform by CenterTransform.
        /// </summary>
        private Point scaleOffset;
        private double scaletext;
        /// <summary>
        /// Starts false, so Goto stays disabled until CenterAndZoomOnFiducial or FixedViewCallback
        /// finds a position.
        /// </summary>
        private bool canGotoFiducialCommandExecute;
        /// <summary>
        /// Starts true to match the ReadOnly default of false.
        /// </summary>
        private bool canPlaceFiducialCommandExecute = true;

        public FiducialControl()
        {
            // The Loaded handler centres the view after layout, when the ActualWidth and
            // ActualHeight used by the centring maths are no longer zero.
            this.Loaded += FiducialControl_Loaded;
            this.InitializeComponent();
            // Must follow InitializeComponent because it sets fiducialImage.RenderTransform, and
            // it creates the transform objects that the other methods change in place.
            this.ResetView();
            this.fiducialImage.Visibility = Visibility.Collapsed;

            this.GotoFiducialCommand = new MapsCommand((_) =>
                {
                    this.GotoFiducial();
                },
                () =>
                {
                    return this.canGotoFiducialCommandExecute;
                },
                "GotoFiducialCommand", false);

            this.ResetViewCommand = new MapsCommand((_) =>
                {
                    this.ResetView();
                },
                "ResetViewCommand", false);

            this.PlaceFiducialCommand = new MapsCommand((_) =>
                {
                    this.PlaceFiducial();
                },
                () =>
                {
                    return this.canPlaceFiducialCommandExecute;
                },
                "PlaceFiducialCommand", false);
        }

        /// <summary>
        /// Stores the flag, then raises CanExecuteChanged so that bound controls ask the command
        /// again; setting the field alone would not refresh them.
        /// </summary>
        public void UpdateGotoFiducialCommandCanExecute(bool value)
        {
            this.canGotoFiducialCommandExecute = value;
            this.GotoFiducialCommand.RaiseCanExecuteChanged();
        }

        public void UpdatePlaceFiducialCommandCanExecute(bool value)
        {
            this.canPlaceFiducialCommandExecute = value;
            this.PlaceFiducialCommand.RaiseCanExecuteChanged();
        }

        private void FiducialControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.CenterAndZoomOnFiducial();
        }

        /// <summary>
        /// Setting this from code runs LoadImage twice, once in the property callback and once
        /// here. Bindings and XAML call SetValue directly, so they reach only the callback.
        /// </summary>
        public string FiducialImagePath
        {
            get { return (string)this.GetValue(FiducialImagePathProperty); }
            set
            {
                this.SetValue(FiducialImagePathProperty, value);
                this.LoadImage();
            }
        }

        public static readonly DependencyProperty FiducialImagePathProperty =
            DependencyProperty.Register("FiducialImagePath", typeof(string), typeof(FiducialControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(FiducialImagePathCallback)));

        /// <summary>
        /// Reads the file first so that the recentring afterwards uses the new image's layout size.
        /// </summary>
        public static void FiducialImagePathCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.LoadImage();
            control.CenterAndZoomOnFiducial();
        }

        public ImageSource FiducialImageSource
        {
            get { return (ImageSource)this.GetValue(FiducialImageSourceProperty); }
            set
            {
                this.SetValue(FiducialImageSourceProperty, value);
                this.FCRoot.LoadImage(value);
            }
        }

        public static readonly DependencyProperty FiducialImageSourceProperty =
            DependencyProperty.Register("FiducialImageSource", typeof(ImageSource), typeof(FiducialControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(FiducialImageSourceCallback)));

        /// <summary>
        /// Passes the new value straight to LoadImage, so a null value hides the image and shows
        /// acquireLabel.
        /// </summary>
        public static void FiducialImageSourceCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.LoadImage((ImageSource)e.NewValue);
            control.CenterAndZoomOnFiducial();
        }

        public Point? FiducialRelativePosition
        {
            get { return (Point?)this.GetValue(FiducialRelativePositionProperty); }
            set { this.SetValue(FiducialRelativePositionProperty, value); }
        }

        public static readonly DependencyProperty FiducialRelativePositionProperty =
            DependencyProperty.Register("FiducialRelativePosition", typeof(Point?), typeof(FiducialControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(FiducialRelativePositionCallback)));

        /// <summary>
        /// Each new position, including one set by a click, goes through CenterAndZoomOnFiducial.
        /// That step zooms only when CenterOnFiducial is true, and it always refreshes the marker
        /// and Goto's availability.
        /// </summary>
        public static void FiducialRelativePositionCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.CenterAndZoomOnFiducial();
        }

        public bool ReadOnly
        {
            get { return (bool)this.GetValue(ReadOnlyProperty); }
            set { this.SetValue(ReadOnlyProperty, value); }
        }

        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.Register("ReadOnly", typeof(bool), typeof(FiducialControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(ReadOnlyCallback)));

        /// <summary>
        /// Disables PlaceFiducialCommand while ReadOnly is true. PlaceFiducial and the double-click
        /// path also check ReadOnly themselves.
        /// </summary>
        public static void ReadOnlyCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.UpdatePlaceFiducialCommandCanExecute(!(bool)e.NewValue);
        }

        public bool FixedView
        {
            get { return (bool)this.GetValue(FixedViewProperty); }
            set { this.SetValue(FixedViewProperty, value); }
        }

        public static readonly DependencyProperty FixedViewProperty =
            DependencyProperty.Register("FixedView", typeof(bool), typeof(FiducialControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(FixedViewCallback)));

        /// <summary>
        /// Goto is enabled only when the view can move and a position exists.
        /// CenterAndZoomOnFiducial later sets the flag from the position alone.
        /// </summary>
        public static void FixedViewCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.UpdateGotoFiducialCommandCanExecute(!(bool)e.NewValue && control.FiducialRelativePosition != null);
        }

        public Brush FiducialBrush
        {
            get { return (Brush)this.GetValue(FiducialBrushProperty); }
            set { this.SetValue(FiducialBrushProperty, value); }
        }

        public static readonly DependencyProperty FiducialBrushProperty =
            DependencyProperty.Register("FiducialBrush", typeof(Brush), typeof(FiducialControl),
                new FrameworkPropertyMetadata(Brushes.LightGreen, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(FiducialBrushCallback)));

        public static void FiducialBrushCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool CenterOnFiducial
        {
            get { return (bool)this.GetValue(CenterOnFiducialProperty); }
            set { this.SetValue(CenterOnFiducialProperty, value); }
        }

        public static readonly DependencyProperty CenterOnFiducialProperty =
            DependencyProperty.Register("CenterOnFiducial", typeof(bool), typeof(FiducialControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(CenterOnFiducialCallback)));

        public static void CenterOnFiducialCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.CenterAndZoomOnFiducial();
        }

        public double CenterZoomFactor
        {
            get { return (double)this.GetValue(CenterZoomFactorProperty); }
            set { this.SetValue(CenterZoomFactorProperty, value); }
        }

        /// <summary>
        /// Defaults to 20. Changing it recentres the view at once when CenterOnFiducial is set.
        /// </summary>
        public static readonly DependencyProperty CenterZoomFactorProperty =
            DependencyProperty.Register("CenterZoomFactor", typeof(double), typeof(FiducialControl),
                new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(CenterZoomFactorlCallback)));

        public static void CenterZoomFactorlCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FiducialControl control = (FiducialControl)d;
            control.CenterAndZoomOnFiducial();
        }

        /// <summary>
        /// The command properties are dependency properties so that XAML can bind to them; the
        /// constructor fills them through the setters.
        /// </summary>
        public IMapsCommand GotoFiducialCommand
        {
            get { return (IMapsCommand)this.GetValue(GotoFiducialCommandProperty); }
            set
            {
                this.SetValue(GotoFiducialCommandProperty, value);
            }
        }

        public static readonly DependencyProperty GotoFiducialCommandProperty =
            DependencyProperty.Register("GotoFiducialCommand", typeof(IMapsCommand), typeof(FiducialControl),
                new UIPropertyMetadata(null));

        public IMapsCommand ResetViewCommand
        {
            get { return (IMapsCommand)this.GetValue(ResetViewCommandProperty); }
            set
            {
                this.SetValue(ResetViewCommandProperty, value);
            }
        }

        public static readonly DependencyProperty ResetViewCommandProperty =
            DependencyProperty.Register("ResetViewCommand", typeof(IMapsCommand), typeof(FiducialControl),
                new UIPropertyMetadata(null));

        public IMapsCommand PlaceFiducialCommand
        {
            get { return (IMapsCommand)this.GetValue(PlaceFiducialCommandProperty); }
            set
            {
                this.SetValue(PlaceFiducialCommandProperty, value);
            }
        }

        public static readonly DependencyProperty PlaceFiducialCommandProperty =
            DependencyProperty.Register("PlaceFiducialCommand", typeof(IMapsCommand), typeof(FiducialControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// BitmapCacheOption.OnLoad reads the whole image during EndInit, so the using block can
        /// close the file. A missing or unreadable file throws out of this method, while a null or
        /// empty path clears the image.
        /// </summary>
        protected void LoadImage()
        {
            string imagePath = this.FiducialImagePath;

            if (!string.IsNullOrEmpty(imagePath))
            {
                BitmapImage bitmapImage = new BitmapImage();

                using (FileStream fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = fileStream;
                    bitmapImage.EndInit();
                }

                this.LoadImage(bitmapImage);
            }
            else
            {
                this.LoadImage(null);
            }
        }

        /// <summary>
        /// Switches visibility between the image and acquireLabel, then always calls ResetView so
        /// that the pan and zoom of the previous image are dropped.
        /// </summary>
        protected void LoadImage(ImageSource source)
        {
            if (source != null)
            {
                this.fiducialImage.Source = source;
                this.fiducialImage.Visibility = Visibility.Visible;
                this.acquireLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.fiducialImage.Source = null;
                this.fiducialImage.Visibility = Visibility.Collapsed;
                this.acquireLabel.Visibility = Visibility.Visible;
            }

            this.ResetView();
        }

        /// <summary>
        /// Builds new transform objects rather than resetting the old ones. Because scale comes
        /// before translate in the group, the translation is in screen units: at scale 2 with X
        /// translation 10, image x 5 maps to 20.
        /// </summary>
        private void ResetView()
        {
            this.panOffset = new Point(0, 0);
            this.scaleOffset = new Point(0, 0);
            this.scale = 1;
            this.scaleTransform = new ScaleTransform();
            this.translateTransform = new TranslateTransform();
            this.transformGroup = new System.Windows.Media.TransformGroup();
            this.transformGroup.Children.Add(this.scaleTransform);
            this.transformGroup.Children.Add(this.translateTransform);
            this.fiducialImage.RenderTransform = transformGroup;
            this.Transform();
        }

        /// <summary>
        /// Uses the point from the last mouse down, which Grid_MouseDown records even for right
        /// clicks, before any early return.
        /// </summary>
        private void PlaceFiducial()
        {
            if (this.ReadOnly)
            {
                return;
            }

            Point point = this.mousePosition;

            // Clicks outside the image's layout bounds are ignored.
            if (point.X < 0 || point.Y < 0 || point.X > this.fiducialImage.ActualWidth || point.Y > this.fiducialImage.ActualHeight)
            {
                return;
            }

            // Turns pixels into centre-relative fractions with Y flipped. On a 200x100 image,
            // (150, 25) becomes (0.25, 0.25).
            Point relativePoint = new Point((point.X / this.fiducialImage.ActualWidth) - .5, -((point.Y / this.fiducialImage.ActualHeight) - .5));
            // SetCurrentValue keeps any binding on the property. It also runs
            // FiducialRelativePositionCallback, which may zoom before Transform moves the marker.
            this.SetCurrentValue(FiducialRelativePositionProperty, relativePoint);
            this.Transform();
        }

        /// <summary>
        /// Any exception in these steps is caught and discarded, so every step after the one that
        /// failed is skipped, including raising CanExecuteChanged.
        /// </summary>
        public void CenterAndZoomOnFiducial()
        {
            try
            {
                if (this.FiducialRelativePosition != null)
                {
                    this.fiducialMark.Visibility = System.Windows.Visibility.Visible;

                    if (this.CenterOnFiducial)
                    {
                        this.CenterAndZoomOn(this.TranslateFiducialCenter(this.FiducialRelativePosition.Value));
                    }

                    this.Transform();
                    // This enables Goto whenever a position exists, without checking FixedView.
                    this.canGotoFiducialCommandExecute = true;
                }
                else
                {
                    this.canGotoFiducialCommandExecute = false;
                    this.fiducialMark.Visibility = System.Windows.Visibility.Collapsed;
                }

                this.GotoFiducialCommand.RaiseCanExecuteChanged();
            }
            catch 
            { 
            }
        }

        /// <summary>
        /// Calling .Value throws when no position is set. The command reaches this only while its
        /// flag is true, which CenterAndZoomOnFiducial ties to a position existing.
        /// </summary>
        private void GotoFiducial()
        {
            this.CenterAndZoomOn(this.TranslateFiducialCenter(this.FiducialRelativePosition.Value));
            this.Transform();
        }

        private void CenterOn(Point center)
        {
            this.translateTransform.X = (-center.X + this.grid.ActualWidth / 2) * this.scale;
            this.translateTransform.Y = (-center.Y + this.grid.ActualHeight / 2) * this.scale;
        }

        /// <summary>
        /// Takes a point in unscaled image pixels and puts it at the middle of the image's layout
        /// box. With width 200, zoom 20 and x 150, X becomes -3000 + 100 = -2900, and 150 * 20 -
        /// 2900 = 100.
        /// </summary>
        private void CenterAndZoomOn(Point center)
        {
            this.scale = this.CenterZoomFactor;
            this.scaleTransform.ScaleX = this.scale;
            this.scaleTransform.ScaleY = this.scale;
            this.translateTransform.X = -center.X * this.scale + this.fiducialImage.ActualWidth / 2;
            this.translateTransform.Y = -center.Y * this.scale + this.fiducialImage.ActualHeight / 2;
        }

        /// <summary>
        /// Zooms about a fixed point. It maps the point through the group before and after the new
        /// scale is applied, then shifts the translation by the difference. Going from scale 1 to
        /// 1.5 with point 100 gives p1 100, p2 150 and an offset of -50, so the point stays at 100.
        /// </summary>
        private void CenterTransform(Point center)
        {
            Point p1 = this.transformGroup.Transform(center);
            this.scaleTransform.ScaleX = this.scale;
            this.scaleTransform.ScaleY = this.scale;
            Point p2 = this.transformGroup.Transform(center);
            double diffX = p1.X - p2.X;
            double diffY = p1.Y - p2.Y;
            this.scaleOffset = new Point(diffX, diffY);
            this.SetTransform(this.scaleOffset);
        }

        /// <summary>
        /// Adds to the current translation instead of replacing it. Pan and zoom corrections build
        /// up until ResetView or CenterAndZoomOn.
        /// </summary>
        private void SetTransform(Point offset)
        {
            this.translateTransform.X += offset.X;
            this.translateTransform.Y += offset.Y;
        }

        /// <summary>
        /// Reverses the conversion made when a position is set. (0.25, 0.25) on a 200x100 image
        /// gives back pixel (150, 25).
        /// </summary>
        private Point TranslateFiducialCenter(Point fiducialCenter)
        {
            return new Point(
                    (fiducialCenter.X + 0.5) * this.fiducialImage.ActualWidth,
                    ((-fiducialCenter.Y + 0.5) * this.fiducialImage.ActualHeight)
                );
        }

        /// <summary>
        /// Maps the image point through the current transform and subtracts half the marker's size,
        /// so the marker's centre sits on that point. It does nothing when there is no position;
        /// CenterAndZoomOnFiducial hides the marker in that case.
        /// </summary>
        private void Transform()
        {
            if (this.FiducialRelativePosition != null)
            {
                Point p = this.TranslateFiducialCenter(this.FiducialRelativePosition.Value);
                p = this.transformGroup.Transform(p);

                Thickness margin = this.fiducialMark.Margin;
                margin.Left = p.X - (this.fiducialMark.ActualWidth / 2);
                margin.Top = p.Y - (this.fiducialMark.ActualHeight / 2);
                this.fiducialMark.Margin = margin;
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded before the early return so that PlaceFiducial can use right-click
            // positions.
            this.mousePosition = e.GetPosition(this.fiducialImage);
            
            if (e.RightButton == MouseButtonState.Pressed || this.FixedView || this.fiducialImage?.Source == null)
            {
                return;
            }

            // Panning starts before the double-click check, so a double click also begins a drag.
            this.panning = true;
            this.original = e.GetPosition(this.grid);

            // A second quick press places the position with the same bounds check and conversion
            // as PlaceFiducial.
            if (!this.ReadOnly && e.ClickCount == 2)
            {
                Point point = e.GetPosition(this.fiducialImage);
                if (point.X < 0 || point.Y < 0 || point.X > this.fiducialImage.ActualWidth || point.Y > this.fiducialImage.ActualHeight)
                {
                    return;
                }

                Point relativePoint = new Point((point.X / this.fiducialImage.ActualWidth) - .5, -((point.Y / this.fiducialImage.ActualHeight) - .5));
                this.SetCurrentValue(FiducialRelativePositionProperty, relativePoint);
                this.Transform();
            }
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.FixedView)
            {
                return;
            }

            this.panning = false;
        }

        /// <summary>
        /// The delta is measured in grid space and added to the translation unchanged, so a drag
        /// moves the image by exactly the pointer distance at any zoom.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.FixedView)
            {
                return;
            }

            if (this.panning)
            {
                this.end = e.GetPosition(this.grid);
                this.panOffset.X = this.end.X - this.original.X;
                this.panOffset.Y = this.end.Y - this.original.Y;
                this.original = this.end;
                this.SetTransform(this.panOffset);
                this.Transform();
            }
        }

        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (this.FixedView)
            {
                return;
            }

            // Any delta that is not positive, including zero, zooms out. Each notch multiplies or
            // divides by 1.5, for example 1 to 1.5 to 2.25.
            if (e.Delta > 0)
            {
                this.scale *= 1.5;
            }
            else
            {
                this.scale /= 1.5;
            }

            // Keeps zoom at 1 or more, so dividing 1 by 1.5 (0.667) goes back to 1 and the image
            // never shrinks below its laid-out size.
            if (this.scale < 1)
            {
                this.scale = 1;
            }

            this.scaletext = 100 * this.fiducialImage.ActualWidth * this.scale / 4096;
            // The position is in the image's own untransformed coordinates, which CenterTransform
            // maps through the group.
            Point p = e.GetPosition(this.fiducialImage);
            this.CenterTransform(p);
            this.Transform();
        }

        /// <summary>
        /// Ends the drag when the pointer leaves, so a button released outside the grid cannot
        /// leave panning switched on.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.FixedView)
            {
                return;
            }

            this.panning = false;
        }

        /// <summary>
        /// Marker positions depend on ActualWidth and ActualHeight, so any resize moves the marker
        /// again.
        /// </summary>
        private void fiducialImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Transform();
        }
    }
}

/*
 * Renders a holder outline and its fiducial markers into the HolderImage control. AddHolderOutline
 * draws with System.Drawing onto a Bitmap the size of HolderOutlineCanvas, scaling and centering
 * the holder bounds to fill 90% of the canvas. It then converts the GDI bitmap to a WPF
 * BitmapSource and frees the native handle. It runs on every OnRender and whenever the DataContext
 * changes after layout. It reads the holder from a HolderDefinitionViewModel DataContext and logs
 * any drawing exception instead of letting it propagate.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Drawing;
using Maps.UI.Views.ViewerControlComponents;
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Types;
using System.Drawing.Drawing2D;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for HolderDefinitionControl.xaml
    /// </summary>
    public partial class HolderDefinitionControl : UserControl
    {
        public HolderDefinitionControl()
        {
            InitializeComponent();

            // A DataContext swap may not trigger a new render pass, so this handler redraws
            // explicitly.
            DataContextChanged += HolderDefinitionControl_DataContextChanged;
        }

        /// <summary>
        /// Frees the GDI bitmap handle created by Bitmap.GetHbitmap, which the garbage collector
        /// does not release.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Before the first layout ActualWidth is 0, and a zero-size Bitmap throws, so the redraw
        /// waits for OnRender.
        /// </summary>
        void HolderDefinitionControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // this will redraw if a holder is applied to an item.
            if (ActualWidth > 0)
                AddHolderOutline();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            AddHolderOutline();
        }

        /// <summary>
        /// Null when the DataContext is not a HolderDefinitionViewModel or its HolderDefinition is
        /// null; both cases clear the image to transparent.
        /// </summary>
        private HolderDefinition HolderDefinition { get { return (DataContext as HolderDefinitionViewModel)?.HolderDefinition; } }

        private void AddHolderOutline()
        {
            try
            {
                // The canvas size is truncated to int. A zero width or height makes the Bitmap
                // constructor throw, and the catch block logs the error.
                using (Bitmap bitmap = new Bitmap((int)HolderOutlineCanvas.ActualWidth, (int)HolderOutlineCanvas.ActualHeight))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        // A missing or empty holder still produces a fully transparent image, so
                        // any earlier outline is replaced rather than left on screen.
                        if (HolderDefinition == null || HolderDefinition.IsEmpty)
                        {
                            graphics.Clear(System.Drawing.Color.Transparent);
                        }
                        else
                        {
                            // Draw the Holder Definition
                            var rect = HolderDefinition.GetBounds();
                            
                            var scaledHolderWidth = (float)ViewportTransform.ToDouble(rect.Width.ToBaseType());
                            var scaledHolderHeight = (float)ViewportTransform.ToDouble(rect.Height.ToBaseType());
                            
                            var scaledHolderOffsetX = (float)ViewportTransform.ToDouble(rect.Left.ToBaseType());
                            var scaledHolderOffsetY = (float)ViewportTransform.ToDouble(rect.Top.ToBaseType());
                            
                            // Fits the tighter dimension into 90% of the canvas. For a 200×100
                            // canvas and a 50×10 holder this gives min(4, 10) × 0.9 = 3.6. A
                            // zero-size holder divides by zero.
                            var scale = (float)(0.9 * Math.Min(HolderOutlineCanvas.ActualWidth / scaledHolderWidth, HolderOutlineCanvas.ActualHeight / scaledHolderHeight));
                            
                            // Centers the scaled bounds. With canvas width 200, scale 3.6, width
                            // 50 and left 0, offsetX is 100 − 90 − 0 = 10, so the holder spans 10
                            // to 190. Y adds the top offset instead of subtracting it, which fits
                            // the negated Y coordinates drawn below.
                            var offsetX = (float)(HolderOutlineCanvas.ActualWidth / 2.0 - scale * scaledHolderWidth / 2.0 - scale * scaledHolderOffsetX);
                            var offsetY = (float)(HolderOutlineCanvas.ActualHeight / 2.0 - scale * scaledHolderHeight / 2.0 + scale * scaledHolderOffsetY);

                            // GDI+ prepends ScaleTransform after TranslateTransform, so points are
                            // scaled first and then shifted, and the offsets stay in canvas
                            // pixels.
                            graphics.TranslateTransform(offsetX, offsetY);
                            graphics.ScaleTransform(scale, scale);
                            // Clear ignores the transform and fills the whole bitmap.
                            graphics.Clear(System.Drawing.Color.Transparent);

                            graphics.SmoothingMode = SmoothingMode.HighQuality;
                            graphics.CompositingMode = CompositingMode.SourceOver;
                            graphics.CompositingQuality = CompositingQuality.HighQuality;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                            var color = System.Drawing.Color.Black;

                            // ensure that the foreground color is valid
                            var color1 = ((System.Windows.Media.Color)this.FindResource("ForegroundColor"));
                            // Keeps the resource's alpha channel. FindResource throws for a
                            // missing key, which ends in the catch block.
                            color = System.Drawing.Color.FromArgb(color1.A, color1.R, color1.G, color1.B);

                            // 1.6 pixels is invariant for various zoom values
                            var p = new System.Drawing.Pen(color, 1.6f / scale);
                            DrawingLayer.DrawHolderOutline(graphics, p, HolderDefinition);

                            var color2 = System.Drawing.Color.Black;

                            var searchColor = (System.Windows.Media.Color)this.FindResource("MainUpLevel1Color");
                            color2 = System.Drawing.Color.FromArgb(searchColor.A, searchColor.R, searchColor.G, searchColor.B);

                            // Uses the same scale-compensated width as the outline pen; at scale
                            // 3.6 that is about 0.44 drawing units.
                            var searchColorPen = new System.Drawing.Pen(color2, 1.6f / scale);
                            // Each fiducial gets a plus-shaped cross centered on its location with
                            // Y negated. Each arm extends ScaleUpFactor / 1000 drawing units from
                            // the center.
                            foreach (var fid in HolderDefinition.FiducialDefinitions)
                            {
                                // Fiducial positions are read in ViewportTransform.ScaledUnit and
                                // then pass through the graphics transform set above.
                                var fiducialBorderLineWidthWorldUnits = (float)fid.Location.X.GetValue(ViewportTransform.ScaledUnit);
                                var fiducialBorderLineHeightWorldUnits = (float)fid.Location.Y.GetValue(ViewportTransform.ScaledUnit);

                                // Vertical 
                                float searchFiducialWidth = ViewportTransform.ScaleUpFactor / 1000.0f;
                                // This line spans X ± searchFiducialWidth at a constant Y, and the
                                // next spans Y ± searchFiducialWidth at a constant X.
                                graphics.DrawLine(searchColorPen,
                                                  new PointF(fiducialBorderLineWidthWorldUnits - searchFiducialWidth,
                                                             -fiducialBorderLineHeightWorldUnits),
                                                  new PointF(fiducialBorderLineWidthWorldUnits + searchFiducialWidth,
                                                             -fiducialBorderLineHeightWorldUnits));
                                graphics.DrawLine(searchColorPen,
                                                  new PointF(fiducialBorderLineWidthWorldUnits,
                                                             -fiducialBorderLineHeightWorldUnits - searchFiducialWidth),
                                                  new PointF(fiducialBorderLineWidthWorldUnits,
                                                             -fiducialBorderLineHeightWorldUnits + searchFiducialWidth));
                            }
                        }

                        //create an hbitmap for the bitmap image 
                        //and assign the bitmap graphics source to the image control
                        var hBitmap = bitmap.GetHbitmap();
                        // The finally block calls DeleteObject even if creating the BitmapSource
                        // throws.
                        try
                        {
                            // Requests an output size equal to the canvas, which matches the
                            // bitmap's own size.
                            HolderImage.Source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight((int)HolderOutlineCanvas.ActualWidth, (int)HolderOutlineCanvas.ActualHeight));
                        }
                        finally
                        {
                            DeleteObject(hBitmap);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If drawing fails before the Source is assigned, HolderImage keeps its previous
                // image.
                Log.Error("Error drawing holder graphics", ex);
            }
        }
    }
}

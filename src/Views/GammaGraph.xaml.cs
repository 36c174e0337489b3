/*
 * Draws a gamma response curve for the current Gamma value into the GammaCurve polyline. The
 * points are rebuilt when the control loads and on each later Gamma change outside the designer,
 * and the stroke color shows whether the gamma is neutral.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Maps.Common.Types;
using System.Windows.Media;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for GammaGraph.xaml
    /// </summary>
    public partial class GammaGraph
    {
        #region " GammaProperty "

        /// <summary>
        /// Defaults to 1.0, the neutral value that GeneratePoints draws with the subdued brush.
        /// </summary>
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register(
            "Gamma",
            typeof(double),
            typeof(GammaGraph),
            new PropertyMetadata(1.0));

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        #endregion

        public GammaGraph()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            
            // Returns early in the designer, so the curve is built only in a running application.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            
            if (e.Property.Equals(GammaProperty))
                GeneratePoints();
        }

        private void GeneratePoints()
        {
            double gamma = Gamma;
            double step = 0.05;
            
            // Wider controls get a finer step, about 100 samples instead of 20 across 0 to 1.
            if (ActualWidth > 100)
                step = 0.01;
            
            PointCollection points = new PointCollection();
            
            // Samples x from 0 up to, but not including, 1, and flips y as 1 − x^gamma; for
            // example, gamma 2 at x 0.5 gives y 0.75.
            for (double value = 0.0; value < 1.0; value += step)
            {
                points.Add(new Point(value, 1.0 - Math.Pow(value, gamma)));
            }
            
            GammaCurve.Points = points;
            // A gamma equal to 1.0 within the helper's tolerance gets the subdued brush, and any
            // other value gets the red brush; FindResource throws if a key cannot be resolved.
            GammaCurve.Stroke = Maps.Common.Types.Decimal.DoubleEqualsWithDelta(1.0, gamma) ? (Brush)FindResource("BackgroundSubLevel3Brush") : (Brush)FindResource("BasicRedBrush");
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            GeneratePoints();
        }
    }
}

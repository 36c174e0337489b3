/*
 * Pairs a gamma slider with a reset button. Gamma binds two-way by default and writes through on
 * every change. The button copies DefaultGamma into Gamma.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Maps.Common.Types;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for GammaSlider.xaml
    /// </summary>
    public partial class GammaSlider
    {
        #region " Gamma "

        /// <summary>
        /// Because of BindsTwoWayByDefault and the PropertyChanged trigger, a plain binding on
        /// Gamma writes back to its source on every slider move without extra binding settings.
        /// </summary>
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register(
            "Gamma",
            typeof(double),
            typeof(GammaSlider),
            new FrameworkPropertyMetadata
                {
                    DefaultValue = 1.0,
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                }
        );

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }
        #endregion

        #region " DefaultGamma "

        /// <summary>
        /// The value the reset button restores; its default of 1.0 matches Gamma's default.
        /// </summary>
        public static readonly DependencyProperty DefaultGammaProperty = DependencyProperty.Register(
            "DefaultGamma",
            typeof(double),
            typeof(GammaSlider),
            new UIPropertyMetadata(1.0)
        );

        public double DefaultGamma
        {
            get { return (double)GetValue(DefaultGammaProperty); }
            set { SetValue(DefaultGammaProperty, value); }
        }

        #endregion

        public GammaSlider()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // This also flows to any two-way bound source immediately, through Gamma's metadata.
            Gamma = DefaultGamma;
        }
    }
}

/*
 * Shows an about window whose resources merge a plugin resource dictionary with the unified UI
 * theme. Once the window has loaded, it sets Scale to the number of device-independent units in
 * one physical pixel. Its button closes the window.
 */
using Maps.UI.ViewModels;
using System.Windows;
using System.Windows.Media;

namespace Maps.UI.Views
{
	/// <summary>
	/// Interaction logic for AboutDialog.xaml
	/// </summary>
	public partial class AboutDialog
	{
        #region Scale Dependency Property

        /// <summary>
        /// Scale is 1.0 until Window_Loaded replaces it with the measured pixel size.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(AboutDialog));
        public double Scale
        {
            get => (double)GetValue(ScaleProperty); 
            set => SetValue(ScaleProperty, value);
        }

        #endregion

        public AboutDialog()
		{
			Topmost = ViewModelBase.UseTopMostDialogs;
            Scale = 1.0;

            var collectedResources = new ResourceDictionary { Source = new System.Uri("pack://application:,,,/Maps.Plugins.Views;Component/CollectedResources.xaml") };
            var unifiedUIStyle = UnifiedUI.Theme.UnifiedUIStyle.GetStyle();

            var newResources = new ResourceDictionary();
            newResources.MergedDictionaries.Add(collectedResources);
            newResources.MergedDictionaries.Add(unifiedUIStyle);

            // Resources are assigned before InitializeComponent so that XAML resource lookups can
            // resolve against both merged dictionaries.
            Resources = newResources;
            InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // PresentationSource.FromVisual needs the window to be shown, so this runs on Loaded.
            // Inverting the device transform maps one physical pixel to units: at 150% DPI the
            // factor 1.5 becomes about 0.667.
            Matrix toDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            toDevice.Invert();

            double oneDevicePixelX = 1.0d;
            double oneDevicePixelY = 1.0d;

            Size size = (Size)toDevice.Transform(new Vector(oneDevicePixelX, oneDevicePixelY));
            Scale = size.Width; //equal to size.Height
        }
    }
}

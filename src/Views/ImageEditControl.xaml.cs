using System.Windows.Input;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ImageEidtControl.xaml
    /// </summary>
    public partial class ImageEditControl
    {
        public ImageEditControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A click on the slider's surrounding area moves keyboard focus to the depth slider so
        /// arrow keys adjust it. A hidden slider leaves the event untouched.
        /// </summary>
        private void SetFocusToDepthSlider(object sender, MouseButtonEventArgs e)
        {
            if (!DepthSlider.IsVisible)
                return;
            
            if (!DepthSlider.IsKeyboardFocused)
                DepthSlider.Focus();
            
            // If we mark the event as handled, then the sender of the event will not get it
            e.Handled = true;
        }

        /// <summary>
        /// Does the same for the plane slider.
        /// </summary>
        private void SetFocusToPlaneSlider(object sender, MouseButtonEventArgs e)
        {
            if (!PLaneSlider.IsVisible)
                return;
            
            if (!PLaneSlider.IsKeyboardFocused)
                PLaneSlider.Focus();
            
            // If we mark the event as handled, then the sender of the event will not get it
            e.Handled = true;
        }
    }
}

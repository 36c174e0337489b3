/*
 * Code-behind that only loads the XAML content of the internal settings view.
 */
namespace Maps.UI.Views
{
    public partial class InternalSettingsView
    {
        public InternalSettingsView()
        {
            InitializeComponent();
        }
    }
}

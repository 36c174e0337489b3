/*
 * Code-behind for a measurement control built on UserControlBase, with no added logic.
 */
namespace Maps.UI.Views
{
    using Maps.Plugins.Views;

    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControlBase
    {
        public MeasurementControl()
            : base()
        {
            this.InitializeComponent();
        }
    }
}

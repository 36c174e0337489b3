namespace Maps.UI.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Represents a legend control user control.
    /// </summary>
    public partial class LegendControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LegendControl"/> class.
        /// </summary>
        public LegendControl()
        {
            // Loads the XAML layout; the legend has no code-behind logic of its own.
            this.InitializeComponent();
        }
    }
}

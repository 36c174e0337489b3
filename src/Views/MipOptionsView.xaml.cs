namespace Maps.UI.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Represents a MIP options view.
    /// </summary>
    public partial class MipOptionsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MipOptionsView"/> class.
        /// </summary>
        public MipOptionsView()
        {
            // Loads the XAML layout for the MIP options.
            this.InitializeComponent();
        }
    }
}

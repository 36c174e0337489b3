using System.Windows;
using Maps.UI;

namespace Maps
{
    /// <summary>
    /// Class which models the license terms popup window
    /// </summary>
    public partial class LicenseTermsDialog
    {
        /// <summary>
        /// Loads the XAML-defined layout; the dialog has no behaviour of its own.
        /// </summary>
        public LicenseTermsDialog()
        {
            InitializeComponent();

        }

    }
}

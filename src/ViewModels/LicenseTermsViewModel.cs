namespace Maps.UI.ViewModels
{
    using Maps.UI.ViewModels.Dialogs;

    /// <summary>
    /// This class serves as the ViewModel for the License Terms dialog window.
    /// </summary>
    public class LicenseTermsViewModel : ViewModelBase
    {
        /// <summary>
        /// Gets the License Terms of the product.
        /// </summary>
        public string LicenseTerms { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the License Terms can be displayed.
        /// </summary>
        public bool CanShowLicense => !string.IsNullOrEmpty(LicenseTerms);

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseTermsViewModel"/> class.
        /// </summary>
        public LicenseTermsViewModel()
        {
            // Currently the existing license content (EULA text) is being re-used.
            LicenseTerms = EulaViewModelBase.GetConfirmedCurrentVersionEulaText();
        }
    }
}

/*
 * Loads the prerelease EULA text from an embedded resource and fills in two placeholders: the app
 * version and the trial expiration date. It also supplies the stronger acceptance message that the
 * base class logs when the user accepts.
 */
using Maps.Plugins.Services;
using Maps.Licensing;

namespace Maps.UI.ViewModels.Dialogs
{
    public class EulaPrereleaseDialogViewModel : EulaViewModelBase
    {
        public EulaPrereleaseDialogViewModel()
        {
            var eulaText = GetResourceText(@"Maps.UI.EULAs.EULA(BETA).txt");
            eulaText = eulaText.Replace("$version", GetStringVersionForEula());
            // The date is written as month name, day and year, using the current culture's month
            // names.
            eulaText = eulaText.Replace("$date", PrereleaseTrial.GetExpirationDate().ToString("MMMM dd, yyyy"));
            this.EulaText = eulaText;
        }

        private string GetStringVersionForEula()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var stringVersion = string.Format(@"{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            return stringVersion;
        }

        protected override void LogAcceptance()
        {
            Log.Info("User confirmed authorization on behalf of the licensee of the software to hereby accepted the EULA Terms and Conditions.");
        }
    }
}

/*
 * Loads the release EULA text from an embedded resource into EulaText and supplies the acceptance
 * message that the base class logs on accept.
 */
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels.Dialogs
{
    public class EulaReleaseDialogViewModel : EulaViewModelBase
    {
        public EulaReleaseDialogViewModel()
        {
            var eulaText = GetResourceText(@"Maps.UI.EULAs.EULA.txt");
            this.EulaText = eulaText;
        }

        protected override void LogAcceptance()
        {
            Log.Info("User read and understood the EULA Terms and Conditions.");
        }
    }
}

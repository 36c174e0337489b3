using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
namespace Maps.UI.ViewModels.Dialogs
{
    /// <summary>
    /// Adds a stitching profile choice to the channel dialog; the channel validation of the base
    /// constructor runs first.
    /// </summary>
    public class RegistrationDialogViewModel : MultiChannelDialogViewModel
    {
        /// <summary>
        /// List of stitching profiles
        /// </summary>
        public List<StitchingProfile> Profiles { get; }

        /// <summary>
        /// With zero or one profile there is nothing to choose, so the selector is disabled.
        /// </summary>
        public bool CanSelectProfile { get { return Profiles.Count > 1; } }

        /// <summary>
        /// The stitching profile to use
        /// </summary>
        public StitchingProfile SelectedProfile { get; set; }

        public RegistrationDialogViewModel(string mainMessage,
            List<ChannelDefinition> channelDefinitions, int referenceChannelIndex,
            List<StitchingProfile> profileDefinitions, StitchingProfile referenceProfile)
            : base(mainMessage, channelDefinitions, referenceChannelIndex)
        {
            Profiles = profileDefinitions;
            // The profile becomes the initial selection as given, even when null or absent from
            // the list.
            SelectedProfile = referenceProfile;
        }
    }
}

using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;
using System.Linq;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog state for choosing the reference channel; the initial choice comes from the index
    /// passed in.
    /// </summary>
    public class MultiChannelDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Message shown in main panel
        /// </summary>
        public string MainMessage { get; }

        /// <summary>
        /// List of channel definitions
        /// </summary>
        public List<ChannelDefinition> Channels { get; }

        /// <summary>
        /// With zero or one channel there is nothing to choose, so the selector is disabled.
        /// </summary>
        public bool CanSelectChannel { get { return Channels.Count > 1; } }

        /// <summary>
        /// The reference channel to use for stitching
        /// </summary>
        public ChannelDefinition SelectedChannel { get; set; }

        public MultiChannelDialogViewModel(string mainMessage, List<ChannelDefinition> channelDefinitions, int referenceChannelIndex)
        {
            MainMessage = mainMessage;
            // The caller's list is kept as is, not copied, so later changes to it show here.
            Channels = channelDefinitions;

            // ElementAt throws ArgumentOutOfRangeException when the index is outside the list, so
            // the caller must pass a valid index into a non-empty list.
            SelectedChannel = channelDefinitions.ElementAt(referenceChannelIndex);
        }
    }
}

/*
 * Backs a command that deletes one channel from an image layer once the user confirms in a yes/no
 * dialog. The parent layer is looked up once by GUID in the constructor. The command's enabled
 * check and the visibility flag both use CanDeleteChannel, which allows deletion only while that
 * layer holds more than one channel definition, so the last channel cannot be removed. Any
 * exception raised while asking or deleting is logged instead of thrown.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.ViewModels;
using static Maps.Plugins.Services.DialogFactoryService;
using Log=Maps.Plugins.Services.Log;

namespace Maps.UI.ViewModels
{
    public class DeleteChannelDefinitionViewModel : ViewModelBase
    {
        #region Fields

        private readonly ChannelDefinition channel;
        private readonly ILayersManagerService layersManagerService;
        private readonly IApplicationService applicationService;
        private readonly IImageLayer parent;
        #endregion

        #region Constructors

        public DeleteChannelDefinitionViewModel(ChannelDefinition channel, Guid parentGuid)
        {
            this.channel = channel;
            layersManagerService = MapsServices.GetService<ILayersManagerService>();
            applicationService = MapsServices.GetService<IApplicationService>();
            // If the found layer is not an IImageLayer, the as-cast gives null; the pattern match
            // in CanDeleteChannel then fails and it returns false.
            this.parent = layersManagerService.FindLayer(parentGuid) as IImageLayer;

            DeleteChannelCommand = new MapsCommand(
                _ =>
                {
                    DeleteChannel();
                },
                CanDeleteChannel,
                "DeleteChannelCommand");
        }

        #endregion

        #region Properties

        public ICommand DeleteChannelCommand { get; }

        public bool IsDeleteChannelVisible
        {
            get
            {
                // The offline-viewer check applies only to visibility; the command's own
                // can-execute check is CanDeleteChannel alone.
                return !applicationService.IsOfflineViewer && CanDeleteChannel();
            }
        }

        #endregion

        #region Methods
        private void DeleteChannel()
        {
            try
            {
                var deletingConfirmation = CreateSimpleMessageBoxDialog(
                        "Delete Channel",
                        "Are you sure you want to delete the channel " + channel.DisplayName + "?",
                        ButtonPreset.YesNo, DialogIcon.Question);
                // Single throws unless exactly one button is marked default; that exception is
                // caught and logged below.
                deletingConfirmation.Buttons.Single(button => button.IsDefault).Text = "Delete";

                deletingConfirmation.ShowDialog();

                // Only an explicit Yes deletes; any other result leaves the layer unchanged.
                if (deletingConfirmation.Result == Result.Yes)
                {
                    layersManagerService.DeleteChannel(parent.Guid, channel.Guid);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Exception occurred while deleting channel {0}", channel.Guid), e);
            }
        }

        private bool CanDeleteChannel()
        {
            if (parent is IMultiChannelVisibleLayer multiChannelVisibleLayer)
            {
                // Example: with two channel definitions this returns true, and with one it returns
                // false.
                return multiChannelVisibleLayer.ChannelDefinitions.Count > 1;
            }
            return false;
        }

        #endregion
    }
}

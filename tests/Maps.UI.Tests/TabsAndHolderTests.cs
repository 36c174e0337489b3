using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Xunit;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.Tests
{
    public class TabsAndHolderTests
    {
        /// <summary>The dialog service, answering every dialog with its default button.</summary>
        private class DefaultAnswer : DialogService, IDialogService
        {
            public new void ShowCustomDialog(object viewModel)
            {
                var dialog = (MessageDialog.Contents.IMessageBoxDialogViewModel<object>)viewModel;
                dialog.Buttons.Single(b => b.IsDefault).Command.Execute(null);
            }
        }

        [Fact]
        public void TheHoldersSaveLocalOffsetWithOkSavesIt()
        {
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => !h.IsEmpty);
            HolderLayer holder = Core.Projects.NewProject("Holder offset", null, Path.Combine(PerseusApplication.DataFolder, "Projects"), definition.Guid, false, true).Holder;
            var tab = new HolderLayerViewModel(Core.Application, (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel)));
            tab.SetHolder(holder);
            IDialogService dialogs = MapsServices.GetService<IDialogService>();
            MapsServices.Current.RegisterService<IDialogService>(new DefaultAnswer());
            try
            {
                tab.SaveLocalOffsetCommand.Execute(null);
            }
            finally
            {
                MapsServices.Current.RegisterService(dialogs);
            }

            Assert.True(holder.LocalOffsetAvailable);
        }
    }
}

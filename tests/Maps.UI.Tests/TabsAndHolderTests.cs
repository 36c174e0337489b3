/*
 * Exercises UI view models against the shared test application while a scripted dialog service
 * answers their prompts. Answering registers a User as the dialog service for a single call and
 * then restores the previous one. Import creates a new current project, writes a small one-colour
 * PNG with an .xml and an .ini beside it, and imports it through the import view model, which asks
 * User for the file. The tests cover saving a holder's local offset, the channels and histograms
 * of an imported colour image, and the metadata button and viewer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Xunit;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.Tests
{
    public class TabsAndHolderTests
    {
        /// <summary>The user: answers each message with its default button and each file prompt with File.</summary>
        private class User : DialogService, IDialogService
        {
            public string File;

            /// <summary>
            /// `new` hides the base method, but calls made through IDialogService reach this one
            /// because the class lists the interface again. A message box view model gets its
            /// default button pressed; any other view model is ignored, and Single throws unless
            /// exactly one button is the default.
            /// </summary>
            public new void ShowCustomDialog(object viewModel)
            {
                (viewModel as IMessageBoxDialogViewModel<object>)?.Buttons.Single(b => b.IsDefault).Command.Execute(null);
            }

            /// <summary>
            /// Always answers OK with File as the only chosen file, whatever title, folder or
            /// filter is passed.
            /// </summary>
            public new MultipleFilesPromptResults PromptForOpenMultipleFiles(string title, string initialDirectory, string defaultFileName, string filter, string defaultExtension)
            {
                return new MultipleFilesPromptResults(MessageDialog.Result.Ok, new[] { File });
            }
        }

        /// <summary>
        /// Registers user as the dialog service, runs action and returns its result. The finally
        /// block puts the previous service back even if action throws, so later tests get the
        /// dialogs they started with.
        /// </summary>
        private static T Answering<T>(User user, Func<T> action)
        {
            IDialogService dialogs = MapsServices.GetService<IDialogService>();
            MapsServices.Current.RegisterService<IDialogService>(user);
            try
            {
                return action();
            }
            finally
            {
                MapsServices.Current.RegisterService(dialogs);
            }
        }

        /// <summary>Imports, in a new current project, a one-colour image (with an .xml and an .ini beside it) as the main window's import does.</summary>
        private static ImagePyramidLayer Import(string name, Color colour)
        {
            string folder = Path.Combine(Core.DataFolder, "Projects");
            // NewProject makes this the current project, which is where FindLayer looks at the
            // end.
            Core.Projects.NewProject(name, null, folder, Guid.Empty, true, true);
            string file = Path.Combine(folder, name + ".png");
            // Every pixel of the 8 by 4 image has the same colour, so each channel's highest value
            // is that colour's component, for example 200, 100 and 50 in the colour test.
            using (var image = new Bitmap(8, 4))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(colour);
                }
                image.Save(file);
            }
            // Both files share the image's base name; the metadata test expects one viewer tab for
            // each of them.
            File.WriteAllText(Path.ChangeExtension(file, ".xml"), "<Metadata />");
            File.WriteAllText(Path.ChangeExtension(file, ".ini"), "[Beam]\nHV=5");
            // ImportImage asks the dialog service for files and User answers with file; .Result
            // blocks until the import finishes.
            IList<Guid> imported = Answering(new User { File = file }, () => new ImageImportViewModel(MapsServices.GetService<IApplicationService>()).ImportImage().Result);
            // The import must yield exactly one layer id, or Single throws.
            return (ImagePyramidLayer)Core.Projects.CurrentProject.FindLayer(imported.Single());
        }

        [Fact]
        public void TheHoldersSaveLocalOffsetWithOkSavesIt()
        {
            // Takes the first non-empty holder available to the active microscope's plugin, so the
            // new project has a real holder.
            HolderDefinition definition = Core.Application.ServiceContainer.GetService<IHolderManagerService>().GetHolderManager()
                .GetHoldersAvailableToPlugin(Core.Application.ActiveMicroscopeManager.PluginGuid).Values.First(h => !h.IsEmpty);
            HolderLayer holder = Core.Projects.NewProject("Holder offset", null, Path.Combine(Core.DataFolder, "Projects"), definition.Guid, false, true).Holder;
            // The holder tab only listens to the main window's view model, which can't be made without WPF.
            var tab = new HolderLayerViewModel(Core.Application, (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel)));
            tab.SetHolder(holder);

            // Saving asks for confirmation, which User answers with the default button; the lambda
            // returns 0 only because Answering needs a result.
            Answering(new User(), () => { tab.SaveLocalOffsetCommand.Execute(null); return 0; });

            Assert.True(holder.LocalOffsetAvailable);
        }

        [Fact]
        public void AColourImageImportedHasItsRedGreenAndBlueChannelsWithTheirHistograms()
        {
            ImagePyramidLayer layer = Import("Colour import", Color.FromArgb(200, 100, 50));

            Assert.Equal(new[] { "Red", "Green", "Blue" }, layer.ChannelDefinitions.Select(c => c.DisplayName));
            var histograms = layer.ChannelDefinitions.Select(c => (Histogram)MapsServices.GetService<IHistogramService>().GetOrCreateHistogram(c.Guid)).ToList();
            // The one-colour image gives pixel maxima of 200, 100 and 50 for red, green and blue.
            Assert.Equal(new ushort[] { 200, 100, 50 }, histograms.Select(h => h.PixelMax));
            Assert.All(histograms, h => Assert.Equal(32, h.NumValues));
        }

        [Fact]
        public void TheMetadataButtonEnablesForAnImportedImageWithMetadataBesideItAndTheViewerShowsOneTabPerFile()
        {
            ImagePyramidLayer layer = Import("Metadata import", Color.Gray);
            var button = new ShowMetadataButtonViewModel();
            bool asked = false;
            // Records whether the command announced a change in whether it can run.
            button.ShowMetadataCommand.CanExecuteChanged += (s, e) => asked = true;

            // Selecting the layer through the selection handler is what makes the button
            // re-evaluate the command.
            MapsServices.GetService<ISelectionServiceHandler>().Select(layer);

            Assert.True(asked);
            Assert.True(button.ShowMetadataCommand.CanExecute(null));
            // Headers are the file names beside the image, with the .ini tab before the .xml tab.
            Assert.Equal(new[] { "Metadata import.ini", "Metadata import.xml" }, new MetadataViewerWindowViewModel(layer).MetadataViewModelList.Select(tab => tab.Header));
        }
    }
}

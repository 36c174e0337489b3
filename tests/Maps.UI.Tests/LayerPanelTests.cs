/*
 * Checks the layer group chooser and the layer panel's group copy against projects created through
 * Core.Projects. OpenProject gives each project a GUID-suffixed name in the data folder's Projects
 * folder and passes Guid.Empty as the holder. The copy test writes a real file for its image
 * layer, so the copied file can be checked on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    public class LayerPanelTests
    {
        private static PerseusProject OpenProject(string name)
        {
            return Core.Projects.NewProject(name + " " + Guid.NewGuid().ToString("N"), null,
                Path.Combine(Core.DataFolder, "Projects"), Guid.Empty, true, true);
        }

        [Fact]
        public void ChooseGroupListsTheOpenProjectsGroupsAndAcceptCloses()
        {
            PerseusProject project = OpenProject("Groups");
            project.LayerGroups.Add(new LayerGroup { DisplayName = "First" });
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Second" });
            var groups = new LayerGroupsViewModel();
            bool closed = false;
            groups.Closing += (s, e) => closed = true;

            groups.SelectedItem = groups.LayerGroups[0];
            groups.AcceptCommand.Execute(null);

            // The chooser lists the project's groups in reverse order. For groups A, First, Second
            // it shows Second, First, A.
            Assert.Equal(project.LayerGroups.Reverse(), groups.LayerGroups.Select(item => item.LayerGroup));
            Assert.True(groups.Accepted);
            Assert.True(closed);
        }

        [Fact]
        public void CopyGroupCopiesItsImagesAnnotationsAndGroupsWithTheirFiles()
        {
            PerseusProject project = OpenProject("Copy");
            var group = new LayerGroup { DisplayName = "Site" };
            var image = new ImageLayer(project.FileSystemLocation, Path.Combine("scan", "image.png")) { DisplayName = "Image" };
            // The folder is created first because File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.Combine(project.FileSystemLocation, "scan"));
            // The content is not an image; only the bytes are compared after the copy.
            File.WriteAllText(image.GetFullImagePath(project.FileSystemLocation), "pixels");
            group.Layers.Add(image);
            group.Layers.Add(new AnnotationLayer { DisplayName = "Note" });
            group.Layers.Add(new LayerGroup { DisplayName = "Inner" });
            project.LayerGroups.Add(group);
            // The group's row runs the layer panel's copy, whose view model can't be made without WPF.
            var panel = (LayerControlViewModel)FormatterServices.GetUninitializedObject(typeof(LayerControlViewModel));

            panel.CopyLayerGroup(group);

            // The copy is expected as the project's last group.
            var copy = (LayerGroup)project.LayerGroups.Last();
            var imageCopy = (ImageLayer)copy.Layers[0];
            // Child layers are copied in order, with their names kept.
            Assert.Equal(new[] { "Image", "Note", "Inner" }, copy.Layers.Select(layer => layer.DisplayName));
            // Every copied layer gets a new Guid, so no Guid is shared with the originals.
            Assert.Empty(copy.Layers.Select(layer => layer.Guid).Intersect(group.Layers.Select(layer => layer.Guid)));
            // The copied image points to a different file, and that file holds the original's
            // content, "pixels".
            Assert.NotEqual(image.FileName, imageCopy.FileName);
            Assert.Equal("pixels", File.ReadAllText(imageCopy.GetFullImagePath(project.FileSystemLocation)));
        }
    }
}

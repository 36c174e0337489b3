using System;
using System.IO;
using System.Linq;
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

            Assert.Equal(project.LayerGroups.Reverse(), groups.LayerGroups.Select(item => item.LayerGroup));
            Assert.True(groups.Accepted);
            Assert.True(closed);
        }
    }
}

/*
 * Checks the project dialogs' view models: the properties dialog saving a name and description to
 * the project on disk and refusing a blank name, the import dialog's name rules, and the solutions
 * offered for a duplicate project. Project names carry a fresh GUID, so every run makes new names,
 * which the import test's uniqueness checks rely on.
 */
using System;
using System.Collections.Generic;
using Maps.UI.ViewModels;
using Xunit;

namespace Maps.UI.Tests
{
    public class ProjectJobsTests
    {
        [Fact]
        public void ProjectPropertiesSaveTheNameAndDescriptionIntoTheProject()
        {
            var project = Core.NewProject("Properties " + Guid.NewGuid().ToString("N"), "first");
            var properties = new ProjectPropertiesViewModel(Core.Application, project);
            bool closed = false;
            properties.Closing += (s, e) => closed = true;

            properties.Name = "Renamed";
            properties.Description = "second";
            properties.SaveProjectCommand.Execute(null);

            // The values are read back through Core.Projects from the project's folder, not from
            // the view model, so the save must have written them there.
            Assert.Equal("Renamed", Core.Projects.ReadProjectName(project.FileSystemLocation));
            Assert.Equal("second", Core.Projects.ReadProjectDescription(project.FileSystemLocation));
            Assert.True(closed);
        }

        [Fact]
        public void ProjectPropertiesCantSaveAnEmptyName()
        {
            var project = Core.NewProject("Unnamed " + Guid.NewGuid().ToString("N"));
            // A name of a single space counts as empty, so saving is disabled.
            var properties = new ProjectPropertiesViewModel(Core.Application, project) { Name = " " };

            Assert.False(properties.SaveProjectCommand.CanExecute(null));
        }

        [Fact]
        public void ProjectNameRulesRefuseIllegalCharactersAndNamesInTheHistory()
        {
            var existing = Core.NewProject("Survey " + Guid.NewGuid().ToString("N"));
            var import = ImportProjectViewModel.CreateImportProjectViewModel();

            import.ProjectName = "bad/name";
            // A slash makes the name illegal. The indexer, given a property name, returns that
            // property's error text.
            Assert.False(import.ProjectCommandEnabled);
            Assert.Contains("Project Name", import[nameof(import.ProjectName)]);

            import.ProjectName = existing.DisplayName.ToUpperInvariant();
            // The upper-cased name of an existing project is refused as not unique, so the
            // comparison ignores case.
            Assert.False(import.ProjectCommandEnabled);
            Assert.Equal("Project Name must be unique", import[nameof(import.ProjectName)]);

            import.ProjectName = "Fresh " + Guid.NewGuid().ToString("N");
            Assert.True(import.ProjectCommandEnabled);
            // A valid name gives an empty string as its error text, not null.
            Assert.Equal(string.Empty, import[nameof(import.ProjectName)]);
        }

        [Fact]
        public void DuplicateProjectOffersTheSolutionsForWhereTheProjectIs()
        {
            var samePath = new DuplicateProjectViewModel(true);
            var otherPath = new DuplicateProjectViewModel(false);

            // The true argument offers two solutions and the false argument three. Both start at
            // DoNothing.
            Assert.Equal(new List<DuplicateProjectSolution> { DuplicateProjectSolution.DoNothing, DuplicateProjectSolution.LoadNormally }, samePath.AvailableSolutions);
            Assert.Equal(new List<DuplicateProjectSolution> { DuplicateProjectSolution.DoNothing, DuplicateProjectSolution.UpdateHistory, DuplicateProjectSolution.ImportAsNew }, otherPath.AvailableSolutions);
            Assert.Equal(DuplicateProjectSolution.DoNothing, samePath.Solution);
            Assert.Equal(DuplicateProjectSolution.DoNothing, otherPath.Solution);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// The project properties dialog: name and description of a project, where it is on disk and how
    /// much it holds. Save writes the name and description to the project.
    /// </summary>
    public class ProjectPropertiesViewModel : ViewModelBase, IClosing
    {
        private static readonly string[] imageExtensions = { ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp" };

        private readonly PerseusProject project;
        private readonly IProjectService projectService;
        private string name;
        private string description;
        private bool isClosing;

        public ProjectPropertiesViewModel(IPerseusApplication application, PerseusProject project)
        {
            this.project = project;
            this.projectService = MapsServices.GetService<IProjectService>();
            this.name = project?.DisplayName;
            this.description = project?.Description;
            Location = project?.FileSystemLocation;
            if (Location != null && Directory.Exists(Location))
            {
                var files = new DirectoryInfo(Location).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
                SpaceUsage = files.Sum(f => f.Length);
                ImageCount = files.Count(f => imageExtensions.Contains(f.Extension.ToLowerInvariant()));
            }
            SaveProjectCommand = new MapsCommand(_ => SaveProject(), _ => project != null && !string.IsNullOrWhiteSpace(Name), nameof(SaveProjectCommand), false);
            CloseDialogCommand = new MapsCommand(_ => Close(), nameof(CloseDialogCommand), false);
        }

        public event EventHandler Closing;

        public string Name
        {
            get => name;
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged(nameof(Name));
                    SaveProjectCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string Description
        {
            get => description;
            set
            {
                if (description != value)
                {
                    description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        public string Location { get; }

        /// <summary>Bytes of all files in the project folder.</summary>
        public long SpaceUsage { get; }

        /// <summary>Image files in the project folder.</summary>
        public int ImageCount { get; }

        public IMapsCommand SaveProjectCommand { get; }

        public IMapsCommand CloseDialogCommand { get; }

        public bool IsClosing
        {
            get => isClosing;
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged(nameof(IsClosing));
                }
            }
        }

        private void SaveProject()
        {
            project.DisplayName = Name;
            project.Description = Description;
            projectService.SaveProject(project, false);
            Close();
        }

        private void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

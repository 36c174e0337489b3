using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// One entry of the project history: the project's data, whether its folder is still there and
    /// whether it is open, and its history thumbnail.
    /// </summary>
    public class ProjectInfoViewModel : ViewModelBase, IProjectInfoViewModel
    {
        private const string PreviewFilename = "ProjectHistoryScreenshot.png";

        private ProjectInfo data;
        private bool projectFound;
        private bool isLocked;
        private ImageSource previewImageSource;
        private DateTime previewTime;

        public ProjectInfoViewModel(ProjectInfo data)
        {
            this.data = data;
            DeleteProjectCommand = new MapsCommand(_ => DeleteProject?.Invoke(this, EventArgs.Empty), _ => CanDeleteProject, nameof(DeleteProjectCommand), false);
            GoToProjectCommand = new MapsCommand(_ => Process.Start(Data.FileSystemLocation), _ => ProjectFound, nameof(GoToProjectCommand), false);
            UpdateState();
        }

        public event EventHandler DeleteProject;

        public ProjectInfo Data
        {
            get => data;
            set
            {
                if (data != value)
                {
                    data = value;
                    OnPropertyChanged(nameof(Data));
                    UpdateState();
                }
            }
        }

        public bool ProjectFound
        {
            get => projectFound;
            private set
            {
                if (projectFound != value)
                {
                    projectFound = value;
                    OnPropertyChanged(nameof(ProjectFound));
                }
            }
        }

        public bool IsLocked
        {
            get => isLocked;
            private set
            {
                if (isLocked != value)
                {
                    isLocked = value;
                    OnPropertyChanged(nameof(IsLocked));
                }
            }
        }

        /// <summary>
        /// A project can be deleted when its folder exists and no instance has it open.
        /// </summary>
        public bool CanDeleteProject => ProjectFound && !IsLocked;

        public IMapsCommand DeleteProjectCommand { get; }

        public IMapsCommand GoToProjectCommand { get; }

        /// <summary>
        /// The history thumbnail of the project, loaded again when it changed on disk; null when the
        /// project has none.
        /// </summary>
        public ImageSource PreviewImageSource
        {
            get
            {
                if (IsPreviewStale())
                {
                    string file = PreviewFile;
                    previewTime = File.GetLastWriteTimeUtc(file);
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(file);
                    image.EndInit();
                    image.Freeze();
                    previewImageSource = image;
                }
                return previewImageSource;
            }
        }

        private string PreviewFile => Data?.FileSystemLocation == null ? null : Path.Combine(Data.FileSystemLocation, PreviewFilename);

        public bool IsPreviewStale()
        {
            string file = PreviewFile;
            return file != null && File.Exists(file) && File.GetLastWriteTimeUtc(file) != previewTime;
        }

        public void UpdateState()
        {
            ProjectFound = Data?.FileSystemLocation != null && Directory.Exists(Data.FileSystemLocation);
            IsLocked = ProjectFound && MapsServices.GetService<IProjectService>()?.IsProjectLocked(Data.FileSystemLocation) == true;
            OnPropertyChanged(nameof(CanDeleteProject));
            DeleteProjectCommand?.RaiseCanExecuteChanged();
            GoToProjectCommand?.RaiseCanExecuteChanged();
        }
    }
}

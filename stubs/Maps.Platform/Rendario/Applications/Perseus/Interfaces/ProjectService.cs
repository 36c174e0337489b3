// Stand-in for the application core's project service: keeps the current project in memory and every project in its
// folder on disk (one XML project file), keeps the project history in the settings, and locks the open project's
// file. Loads, imports and deletions run in the background and raise their events there, except CurrentProjectChanged,
// which is raised on the application's dispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectService : IProjectService, IDisposable
    {
        private readonly ApplicationSettings settings;
        private readonly Version version;
        private readonly IHolderManager holderManager;
        private readonly Func<Guid> currentPlatform;
        private readonly object sync = new object();
        private string lockFile;

        /// <param name="configuration">Gives the settings (project folder, file name, history) and the application version.</param>
        /// <param name="holderManager">Looks up the projects' holder definitions.</param>
        /// <param name="currentPlatform">Gives the active microscope plug-in's GUID, recorded in each project session.</param>
        public ProjectService(ConfigurationService configuration, IHolderManager holderManager, Func<Guid> currentPlatform)
        {
            settings = configuration.Settings;
            version = configuration.Version;
            this.holderManager = holderManager;
            this.currentPlatform = currentPlatform;
        }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        public event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;

        public event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;

        public event EventHandler<Rendario.EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;

        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;

        public event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;

        public PerseusProject CurrentProject { get; private set; }

        public string ProjectDataFolder => settings.ProjectDataFolder;

        public int MaxPathLength => 200;

        public PerseusProject NewProject(string name, string description, string dataFolder, Guid holderTypeGuid, bool makeCurrent = false, bool addToHistory = false)
        {
            string folder = Path.Combine(dataFolder, name);
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            {
                throw new IOException($"The folder '{folder}' is not empty.");
            }
            Directory.CreateDirectory(folder);

            var project = new PerseusProject(Guid.NewGuid(), name, version)
            {
                Description = description,
                FileSystemLocation = folder,
                HolderDefinition = FindHolder(holderTypeGuid)
            };
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Group", IsExpanded = true });
            project.History.Add(NewSession());
            WriteProjectFile(project);

            if (addToHistory)
            {
                AddToHistory(project);
            }
            if (makeCurrent)
            {
                CurrentProjectChanged?.Invoke(this, SetCurrentProject(project));
            }
            return project;
        }

        public PerseusProject ReadProject(string projectFolder)
        {
            var element = ReadProjectFile(projectFolder);
            var project = PerseusProject.FromXml(element, projectFolder, FindHolder);
            if (project.Version < PerseusProject.LastSupportedProjectVersion)
            {
                throw new UnsupportedProjectException(project.Version);
            }
            project.FileSystemLocation = projectFolder;
            project.HolderDefinition = FindHolder((Guid)element.Attribute("HolderType"));
            return project;
        }

        public void LoadProjectInBackground(string projectFolder)
        {
            OpenInBackground(projectFolder, project => { });
        }

        public void ImportProjectInBackground(string name, string projectFolder, bool rename, bool newGuid)
        {
            OpenInBackground(projectFolder, project =>
            {
                if (rename)
                {
                    project.DisplayName = name;
                }
                if (newGuid)
                {
                    project.Guid = Guid.NewGuid();
                }
            });
        }

        public void SaveProject(bool quietly = true)
        {
            var project = CurrentProject;
            if (project == null)
            {
                return;
            }
            CurrentProjectWillBeSaved?.Invoke(this, new CurrentProjectWillBeSavedEventArgs(project, quietly));
            WriteProjectFile(project);
            AddToHistory(project);
            CurrentProjectHasBeenSaved?.Invoke(this, new CurrentProjectHasBeenSavedEventArgs(quietly, true));
        }

        public void SaveProject(PerseusProject project, bool quietly)
        {
            if (project == CurrentProject)
            {
                SaveProject(quietly);
                return;
            }
            WriteProjectFile(project);
        }

        public void CopyProjectToAnotherLocation(string sourceFolder, string targetFolder)
        {
            if (Directory.Exists(targetFolder))
            {
                throw new IOException($"The folder '{targetFolder}' already exists.");
            }
            CopyFolder(sourceFolder, targetFolder);
        }

        public void DeleteProjectsInBackground(IEnumerable<ProjectInfo> projects)
        {
            var toDelete = projects.Where(p => p.Guid != CurrentProject?.Guid && !File.Exists(ProjectFile(p.FileSystemLocation) + ".lock")).ToList();
            Task.Run(() =>
            {
                foreach (var project in toDelete)
                {
                    try
                    {
                        if (Directory.Exists(project.FileSystemLocation))
                        {
                            Directory.Delete(project.FileSystemLocation, true);
                        }
                        DeleteFromProjectHistory(project.Guid);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not delete the project folder '{project.FileSystemLocation}'.", ex);
                    }
                }
            });
        }

        public void DeleteFromProjectHistory(Guid projectGuid)
        {
            lock (sync)
            {
                foreach (var entry in settings.Projects.Where(p => p.Guid == projectGuid).ToList())
                {
                    settings.Projects.Remove(entry);
                }
            }
        }

        public string ReadProjectName(string projectFolder) => (string)ReadProjectFile(projectFolder).Attribute("Name");

        public string ReadProjectDescription(string projectFolder) => (string)ReadProjectFile(projectFolder).Attribute("Description");

        public Version ReadProjectVersion(string projectFolder) => ReadVersion(projectFolder, "Version");

        public Version ReadLatestVersionUsed(string projectFolder) => ReadVersion(projectFolder, "LatestVersionUsed");

        public Guid ReadProjectGuid(string projectFolder) => (Guid)ReadProjectFile(projectFolder).Attribute("Guid");

        /// <summary>Whether the project holds tile layers of the first VolumeScope generation.</summary>
        public bool CheckIfContainsVS1TileLayers(string projectFolder)
        {
            return ReadProjectFile(projectFolder).Descendants().Any(l => ((string)l.Attribute("Type") ?? string.Empty).Split(',')[0].Split('.', '+').Last().StartsWith("VS1", StringComparison.OrdinalIgnoreCase));
        }

        public bool IsProjectPathLengthInLimit(string name, string folder)
        {
            return Path.Combine(folder, name).Length <= MaxPathLength;
        }

        public bool IsProjectLocked(string projectFolder) => File.Exists(ProjectFile(projectFolder) + ".lock");

        public bool IsProjectDataFolderAvailable(string name, string folder)
        {
            string path = Path.Combine(folder, name);
            return !Directory.Exists(path) && !settings.Projects.Any(p => string.Equals(p.FileSystemLocation, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Releases the lock of the current project.</summary>
        public void Dispose()
        {
            ReleaseLock();
        }

        private void OpenInBackground(string projectFolder, Action<PerseusProject> prepare)
        {
            var cancellation = new CancellationTokenSource();
            Task.Run(() =>
            {
                Exception error = null;
                CurrentProjectChangedEventArgs changed = null;
                ProjectLoadBegin?.Invoke(this, new ProjectLoadBeginEventArgs((s, e) => cancellation.Cancel()));
                try
                {
                    Report(0, "Reading project");
                    string projectFile = ProjectFile(projectFolder);
                    if (File.Exists(projectFile + ".lock") && projectFile + ".lock" != lockFile)
                    {
                        throw new IOException($"The project in '{projectFolder}' is open in another instance.");
                    }
                    var project = ReadProject(projectFolder);
                    prepare(project);
                    Report(50, "Opening project");
                    cancellation.Token.ThrowIfCancellationRequested();
                    project.History.Add(NewSession());
                    WriteProjectFile(project);
                    AddToHistory(project);
                    changed = SetCurrentProject(project);
                    Report(100, "Project opened");
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    ProjectLoadEnd?.Invoke(this, new ProjectLoadEndEventArgs());
                }
                // Raised outside the error try: a subscriber's failure is its own, not the load's; the waiter still hears.
                try
                {
                    if (changed != null)
                    {
                        // Its handlers rebuild what the window binds (the layer tree), so it is raised on the UI thread.
                        MapsServices.GetService<IDispatcherService>().Invoke(() => CurrentProjectChanged?.Invoke(this, changed));
                    }
                }
                finally
                {
                    ProjectLoadInBackgroundFinished?.Invoke(this, new ProjectLoadInBackgroundFinishedEventArgs(error));
                }
            });
        }

        /// <summary>Makes the project current and locks it; the caller raises CurrentProjectChanged with the answer.</summary>
        private CurrentProjectChangedEventArgs SetCurrentProject(PerseusProject project)
        {
            var args = new CurrentProjectChangedEventArgs(project, CurrentProject);
            CurrentProjectChanging?.Invoke(this, args);
            ReleaseLock();
            CurrentProject = project;
            lockFile = ProjectFile(project.FileSystemLocation) + ".lock";
            File.WriteAllText(lockFile, Environment.MachineName);
            return args;
        }

        private void ReleaseLock()
        {
            if (lockFile != null)
            {
                File.Delete(lockFile);
                lockFile = null;
            }
        }

        private void Report(int percentage, string activity)
        {
            ProjectLoadCurrentActivityDescriptionChanged?.Invoke(this, new Rendario.EventArgs<string>(activity));
            ProjectLoadProgressChanged?.Invoke(this, new ProjectLoadProgressChangedEventArgs(percentage));
        }

        private void AddToHistory(PerseusProject project)
        {
            lock (sync)
            {
                DeleteFromProjectHistory(project.Guid);
                settings.Projects.Insert(0, new ProjectInfo
                {
                    Guid = project.Guid,
                    DisplayName = project.DisplayName,
                    Description = project.Description,
                    FileSystemLocation = project.FileSystemLocation
                });
            }
        }

        private PerseusProject.Session NewSession()
        {
            return new PerseusProject.Session(DateTime.Now, Environment.MachineName, currentPlatform(), version);
        }

        private HolderDefinition FindHolder(Guid holderTypeGuid)
        {
            return holderManager.GetHolderTypeByGuid(holderTypeGuid) ?? HolderDefinition.GetEmptyHolderDefinition();
        }

        private string ProjectFile(string projectFolder) => Path.Combine(projectFolder, settings.ProjectDataFilename);

        private XElement ReadProjectFile(string projectFolder) => XDocument.Load(ProjectFile(projectFolder)).Root;

        private Version ReadVersion(string projectFolder, string attribute)
        {
            return Version.TryParse((string)ReadProjectFile(projectFolder).Attribute(attribute), out Version result) ? result : null;
        }

        private void WriteProjectFile(PerseusProject project)
        {
            project.LatestVersionUsed = version;
            new XDocument(project.ToXml()).Save(ProjectFile(project.FileSystemLocation));
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source).Where(f => !f.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        /// <summary>Thrown when a project is older than the oldest version the application still opens.</summary>
        public class UnsupportedProjectException : Exception, IUnsupportedProjectException
        {
            public UnsupportedProjectException(Version projectVersion)
                : base($"The project version {projectVersion} is no longer supported.")
            {
            }
        }
    }
}

// Stand-in for the application core's project service: the current project, and creating, opening, importing,
// saving, copying and deleting projects in their folders.
using System;
using System.Collections.Generic;
using Maps.Plugins.ViewModels.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectService
    {
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;

        event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;

        event EventHandler<Rendario.EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;

        event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;

        /// <summary>Raised last by a background load or import, with its exception if it failed.</summary>
        event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;

        PerseusProject CurrentProject { get; }

        /// <summary>The folder new projects are created in by default.</summary>
        string ProjectDataFolder { get; }

        /// <summary>The longest project folder path allowed.</summary>
        int MaxPathLength { get; }

        /// <summary>Creates the project in the folder named after it inside dataFolder, with one empty layer group.</summary>
        PerseusProject NewProject(string name, string description, string dataFolder, Guid holderTypeGuid, bool makeCurrent = false, bool addToHistory = false);

        /// <summary>Reads the project in the folder without opening it.</summary>
        PerseusProject ReadProject(string projectFolder);

        void LoadProjectInBackground(string projectFolder);

        /// <summary>Opens the project in the folder as a known project: renamed to name if rename is set, with a new GUID if newGuid is set.</summary>
        void ImportProjectInBackground(string name, string projectFolder, bool rename, bool newGuid);

        void SaveProject(bool quietly = true);

        void SaveProject(PerseusProject project, bool quietly);

        void CopyProjectToAnotherLocation(string sourceFolder, string targetFolder);

        /// <summary>Deletes the projects' folders and removes them from the history; open (locked) projects are kept.</summary>
        void DeleteProjectsInBackground(IEnumerable<ProjectInfo> projects);

        void DeleteFromProjectHistory(Guid projectGuid);

        string ReadProjectName(string projectFolder);

        string ReadProjectDescription(string projectFolder);

        /// <summary>The version of the application that created the project, or null.</summary>
        Version ReadProjectVersion(string projectFolder);

        /// <summary>The version of the application that saved the project last, or null.</summary>
        Version ReadLatestVersionUsed(string projectFolder);

        Guid ReadProjectGuid(string projectFolder);

        bool CheckIfContainsVS1TileLayers(string projectFolder);

        bool IsProjectPathLengthInLimit(string name, string folder);

        /// <summary>True while the project in the folder is open, in this or another instance.</summary>
        bool IsProjectLocked(string projectFolder);

        bool IsProjectDataFolderAvailable(string name, string folder);
    }
}

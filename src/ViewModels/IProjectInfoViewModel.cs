/*
 * Contract for one entry in the project history. It wraps a ProjectInfo with a preview image, lock
 * and found flags, delete and go-to commands, and a DeleteProject event.
 */
using System;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels
{
    public interface IProjectInfoViewModel : IDisposable
    {
        bool CanDeleteProject { get; }
        ProjectInfo Data { get; set; }
        IMapsCommand DeleteProjectCommand { get; }
        IMapsCommand GoToProjectCommand { get; }
        bool IsLocked { get; }
        ImageSource PreviewImageSource { get; }
        bool ProjectFound { get; }

        event EventHandler DeleteProject;

        bool IsPreviewStale();

        void UpdateState();
    }
}

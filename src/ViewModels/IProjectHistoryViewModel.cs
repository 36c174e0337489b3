/*
 * Contract for a list of project history entries. The entries sit in an observable collection with
 * single and multiple selection. Commands handle project clicks and switching the view mode, and
 * events fire on a click and on a delete, which carries the ProjectInfo.
 */
using System;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels
{
    public interface IProjectHistoryViewModel : IDisposable
    {
        bool CanDeleteProject { get; set; }
        bool CanGoToProject { get; set; }
        bool IsListViewMode { get; set; }
        ObservableCollection<IProjectInfoViewModel> ProjectInfoViewModels { get; set; }
        IMapsCommand ProjectsClickedCommand { get; }
        IProjectInfoViewModel SelectedProject { get; set; }
        ObservableCollection<IProjectInfoViewModel> SelectedProjects { get; set; }
        bool ShowNewProjectVisible { get; }
        IMapsCommand SwitchViewModeCommand { get; }
        event EventHandler OnProjectClick;
        event EventHandler<EventArgs<ProjectInfo>> OnProjectDelete;
        void UpdateProjectInfos();
        void UpdateProjectsList();
    }
}

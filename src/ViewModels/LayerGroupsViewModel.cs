namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Maps.Common.Services;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Services;
    using Maps.Plugins.ViewModels;

    /// <summary>
    /// Represents a view model for showing a window with the available layer groups of a project, so a new layer can be added to another layer group apart from the default/root one
    /// </summary>
    public class LayerGroupsViewModel : ViewModelBase, IClosing
    {
        private LayerGroupsViewModelItem selectedItem;
        private bool isClosing;

        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private ISelectionServiceHandler selectionServiceHandler => MapsServices.GetService<ISelectionServiceHandler>();

        /// <summary>
        /// Constructor for LayerGroupsViewModel
        /// </summary>
        public LayerGroupsViewModel()
        {
            // The root group is passed to the selection service, although SelectedItem starts out
            // null.
            if (projectService.CurrentProject != null && projectService.CurrentProject.LayerGroups.Count > 0)
            {
                // By default, select the root layer group
                selectionServiceHandler.Select(projectService.CurrentProject.LayerGroups[0]);
            }

            PopulateItems();
            // Set after populating, so AcceptEnabled stays false until the user picks a group.
            SelectedItem = null;
            Accepted = false;

            AcceptCommand = new MapsCommand(_ => AcceptExecute(), nameof(AcceptCommand));
        }

        /// <summary>
        /// Refreshes the view model's status, so it contains the latest information
        /// </summary>
        public void Refresh()
        {
            // Accepted is reset so that an earlier accept does not carry over when the window is
            // reused.
            Accepted = false;
            PopulateItems();
            SelectedItem = null;
        }

        private void PopulateItems()
        {
            LayerGroups = new ObservableCollection<LayerGroupsViewModelItem>();

            if (projectService.CurrentProject != null)
            {
                var rootLayerGroups = projectService.CurrentProject.LayerGroups;
                // Walked in reverse, so the last root group is listed first. Groups without Read
                // permission are left out, together with all their children.
                for (var i = rootLayerGroups.Count - 1; i >= 0; i--)
                {
                    if (rootLayerGroups[i].Permissions.HasFlag(LayerPermission.Read))
                    {
                        LayerGroups.Add(new LayerGroupsViewModelItem(this, rootLayerGroups[i]));
                    }
                }
            }

            OnPropertyChanged(nameof(LayerGroups));
        }

        /// <summary>
        /// Gets the list of available layer groups, containing all information about the layer groups which can be selected
        /// </summary>
        public ObservableCollection<LayerGroupsViewModelItem> LayerGroups { get; private set; }

        public bool Accepted { get; set; }

        /// <summary>
        /// Gets or sets the selected layer group
        /// </summary>
        public LayerGroupsViewModelItem SelectedItem
        {
            get => this.selectedItem;
            set
            {
                if (!ReferenceEquals(this.selectedItem, value))
                {
                    this.selectedItem = value;
                    this.OnPropertyChanged(nameof(SelectedItem));
                    this.OnPropertyChanged(nameof(AcceptEnabled));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Accept command is enabled
        /// </summary>
        public bool AcceptEnabled => SelectedItem != null;

        /// <summary>
        /// Gets the Accept command
        /// </summary>
        public IMapsCommand AcceptCommand { get; }

        private void AcceptExecute()
        {
            Accepted = true;
            Close();
        }

        /// <summary>
        /// Gets a value indicating whether the form is currently starting to close
        /// </summary>
        public bool IsClosing
        {
            get => this.isClosing;

            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged(nameof(IsClosing));
                }
            }
        }

        /// <summary>
        /// Event raised when the form is closing
        /// </summary>
        public event EventHandler Closing;

        private void Close()
        {
            // The guard makes sure Closing is raised only once until SetClosed is called by the
            // view.
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Notifies the view model that the window has ben closed
        /// </summary>
        public void SetClosed()
        {
            IsClosing = false;
        }
    }
}

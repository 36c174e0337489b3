/*
 * Builds the list of holder definitions a user can pick for the current project and applies the
 * choice. The constructor first finds a connected microscope manager. It then asks the holder
 * manager for the holders available to that manager's plugin, narrows them with an optional
 * filter, merges in the project's own holder and preselects it. Setting SelectedHolderType
 * rebuilds the detail view model shown alongside the list. ConfirmChange then writes the selection
 * into the project, asking the user first when it would replace an existing holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class HolderSelectViewModel : ViewModelBase
    {
        /// <summary>
        /// The services are looked up through MapsServices on every access rather than being cached
        /// in fields.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private IMicroscopeManager activeMicroscopeManager;

        private Rendario.Applications.Perseus.HolderManager.HolderDefinition selectedHolderType;

        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        private IHolderManagerService holderManagerService => MapsServices.GetService<IHolderManagerService>();

        private HolderDefinitionViewModel holderDefinitionViewModel;

        private Rendario.Applications.Perseus.Project.PerseusProject currentProject => projectService.CurrentProject;


        public Rendario.Applications.Perseus.HolderManager.HolderDefinition SelectedHolderType
        {
            get => selectedHolderType;
            set
            {
                selectedHolderType = value;
                OnPropertyChanged(nameof(SelectedHolderType));
                // A new detail view model is built on every assignment, even when the same holder
                // is set again, and a null selection clears it.
                HolderDefinitionViewModel = selectedHolderType != null ? new HolderDefinitionViewModel(selectedHolderType) : null;
            }
        }

        public IEnumerable<Rendario.Applications.Perseus.HolderManager.HolderDefinition> HolderOptions { get; private set; }

        public HolderDefinitionViewModel HolderDefinitionViewModel
        {
            get => holderDefinitionViewModel;
            private set
            {
                if (holderDefinitionViewModel != value)
                {
                    holderDefinitionViewModel = value;
                    OnPropertyChanged(nameof(HolderDefinitionViewModel));
                }
            }
        }

        /// <summary>
        /// Order matters here: PopulateHolderSelections reads activeMicroscopeManager, so
        /// SetActiveMicroscopeManager has to run first. A null filter keeps every holder available
        /// to the plugin.
        /// </summary>
        public HolderSelectViewModel(Func<IHolderInfo, bool> holderFilter = null)
        {
            SetActiveMicroscopeManager();
            PopulateHolderSelections(holderFilter);
        }

        /// <summary>
        /// Returns true only when the project's holder was set to the selection. A project with no
        /// holder, or one whose Guid is empty, takes the selection without a prompt. A different
        /// holder, compared with !=, is applied only if the user presses OK in the warning dialog.
        /// Picking the same holder, or cancelling, returns false and leaves the project unchanged.
        /// </summary>
        public bool ConfirmChange()
        {
            if (currentProject.HolderDefinition == null || currentProject.HolderDefinition.Guid == Guid.Empty)
            {
                currentProject.HolderDefinition = SelectedHolderType;
                return true;
            }

            if (currentProject.HolderDefinition != SelectedHolderType)
            {
                const string message =
                    "You are about to change a holder for the project. This will delete the current holder and all its alignment data will be lost.\r\nAre you sure you want to do so?";
                if (dialogService.ShowMessage(
                        "Holder change",
                        message,
                        MessageDialog.ButtonPreset.OkCancel,
                        MessageDialog.DialogIcon.Warning) == MessageDialog.Result.Ok)
                {
                    currentProject.HolderDefinition = SelectedHolderType;
                    return true;
                }
            }

            return false;
        }

        private void SetActiveMicroscopeManager()
        {
            // Takes the first connected manager in the order the services are returned. If none is
            // connected the field keeps its previous value, which is null on a new instance.
            foreach (var microscopeManager in MapsServices.GetServices<IMicroscopeManager>())
            {
                if (microscopeManager.IsConnected)
                {
                    activeMicroscopeManager = microscopeManager;
                    return;
                }
            }
        }

        private void PopulateHolderSelections(Func<IHolderInfo, bool> holderFilter = null)
        {
            var holderDefinitions = holderManagerService.GetHolderManager()
                .GetHoldersAvailableToPlugin(activeMicroscopeManager.PluginGuid).Values.ToList();

            // Works on a copy so that holders can be removed while the original list is being
            // enumerated.
            var filteredHolderDefinitions = holderDefinitions.ToList();
            if (holderFilter != null)
            {
                foreach (var holder in holderDefinitions)
                {
                    if (!holderFilter(holder))
                    {
                        filteredHolderDefinitions.Remove(holder);
                    }
                }
            }

            // Adds the project's current holder when no listed holder shares its name, so the
            // selection below can show it even if it is filtered out or not offered to the
            // connected microscope plugin. The match is by name, not by reference; a listed holder
            // with the same name is replaced by the project's holder object.
            if (currentProject.HolderDefinition != null)
            {
                var index = filteredHolderDefinitions.FindIndex(holder => holder.Name == currentProject.HolderDefinition.Name);
                if (index < 0)
                {
                    filteredHolderDefinitions.Add(currentProject.HolderDefinition);
                }
                else
                {
                    filteredHolderDefinitions[index] = currentProject.HolderDefinition;
                }
            }

            HolderOptions = filteredHolderDefinitions;
            // Assigns the property rather than the field, so change notification fires and the
            // detail view model is built. Because the project's own holder object is placed in
            // HolderOptions above, the preselected value is an entry of the list.
            SelectedHolderType = currentProject.HolderDefinition;
        }
    }
}

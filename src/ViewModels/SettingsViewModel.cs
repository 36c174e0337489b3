/*
 * Hosts a list of settings tabs: the constructor merges child tabs into parents with the same
 * Header, moves the Application tab first, imports each tab's settings and listens for their
 * changes. Apply is enabled only when no tab is invalid and at least one is dirty. Applying asks
 * every tab to apply and shows a single reboot or restart message based on the combined results.
 * OK applies and then raises Closing once, guarded by IsClosing until the view calls SetClosed.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces.Controls;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Interfaces;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class SettingsViewModel : ViewModelBase, IClosing
    {
        private ISettingsTabControl selectedSettings;
        private bool applyEnabled;
        private bool isClosing;

        public IList<ISettingsTabControl> SettingsList { get; set; }

        public ISettingsTabControl SelectedSettings
        {
            get => selectedSettings;
            set
            {
                selectedSettings = value;
                OnPropertyChanged("SelectedSettings");
            }
        }

        public SettingsViewModel(IList<ISettingsTabControl> settingsList)
        {
            OkCommand = new MapsCommand(ExecuteOkCommand, "OkCommand");
            // The can-execute delegate reads ApplyEnabled, whose setter calls
            // RaiseCanExecuteChanged so the button refreshes.
            ApplyCommand = new MapsCommand(ExecuteApplyCommand, () => ApplyEnabled, "ApplyCommand");

            //Deal with any child settings (i.e. Diagnostics settings will appear within the Application settings tab).
            var childSettings = settingsList
                .Where(t => t is IAppendable<ISettingsTabControl> && ((IAppendable<ISettingsTabControl>) t).IsChild)
                .ToList();
            var parentSettings = settingsList
                .Where(t => t is IAppendable<ISettingsTabControl> && !((IAppendable<ISettingsTabControl>) t).IsChild)
                .ToList();
            foreach (var child in childSettings)
            {
                var parent = parentSettings.FirstOrDefault(p => p.Header == child.Header) as
                    IAppendable<ISettingsTabControl>;
                if (parent != null)
                {
                    parent.Append(child);
                    // Removes from the list that was passed in, so the caller's list changes too,
                    // and only after the child has been appended.
                    settingsList.Remove(child);
                }
            }
            //Move Application tab to the front
            var index = settingsList.IndexOf(settingsList.FirstOrDefault(p => p.Header == "SettingsTab.Application"));
            // IndexOf returns -1 when no tab has that header and 0 when it is already first; both
            // cases skip the move.
            if (index > 0)
            {
                var t = settingsList[index];
                settingsList.Remove(t);
                settingsList.Insert(0, t);
            }

            SettingsList = settingsList;
            // Assigned to the field, so no SelectedSettings notification is raised during
            // construction.
            selectedSettings = settingsList.FirstOrDefault();
            foreach (ISettingsTabControl control in settingsList)
            {
                // Settings are imported before the handler is attached, so change events raised
                // while importing are not handled.
                control.ImportSettings();
                control.AreSettingsChanged += Control_AreSettingsChanged;
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                foreach (ISettingsTabControl control in SettingsList)
                {
                    control.AreSettingsChanged -= Control_AreSettingsChanged;
                }
            }
            base.OnDispose(disposing);
        }

        private void Control_AreSettingsChanged(object sender, System.EventArgs e)
        {
            var okToApply = false;
            // Any invalid tab disables Apply whatever the others are; otherwise one dirty tab is
            // enough, so tabs valid-clean and valid-dirty give true, while valid-dirty and invalid
            // give false.
            foreach (ISettingsTabControl control in SettingsList)
            {
                var valid = control.IsValid;
                if (!valid)
                {
                    okToApply = false;
                    break;
                }

                if (control.IsDirty && valid)
                {
                    okToApply = true;
                }
            }
            ApplyEnabled = okToApply;
        }

        public IMapsCommand OkCommand { get; }

        private void ExecuteOkCommand(object o)
        {
            // Apply runs even when ApplyEnabled is false, and the window is then asked to close.
            ExecuteApplyCommand(o);
            Close();
        }

        public IMapsCommand ApplyCommand { get; }

        private void ExecuteApplyCommand(object o)
        {
            List<ApplySettingsResult> results = new List<ApplySettingsResult>();
            foreach (ISettingsTabControl control in SettingsList)
            {
                results.AddRange(control.Apply());
            }

            // A reboot request takes precedence, so at most one message is shown even when tabs
            // ask for both.
            if(results.Contains(ApplySettingsResult.RESTART_MACHINE))
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Reboot Required",
                    "A system reboot is required for all changes to take effect.",
                    MessageDialog.ButtonPreset.Ok,
                    MessageDialog.DialogIcon.Info);
            }
            else if(results.Contains(ApplySettingsResult.RESTART_APPLICATION))
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Restart Required",
                    "A restart of Maps is required for all changes to take effect.",
                    MessageDialog.ButtonPreset.Ok,
                    MessageDialog.DialogIcon.Info);
            }
        }

        public bool ApplyEnabled
        {
            get => applyEnabled;
            set
            {
                if (value != applyEnabled)
                {
                    applyEnabled = value;
                    ApplyCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged("ApplyEnabled");
                }
            }
        }

        public bool IsClosing
        {
            get => isClosing;
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        public event System.EventHandler Closing;

        private void Close()
        {
            // A second OK while a close is pending does nothing until SetClosed resets the flag.
            if (IsClosing)
            {
                return;
            }

            IsClosing = true;
            Closing?.Invoke(this, System.EventArgs.Empty);
        }

        public void SetClosed()
        {
            IsClosing = false;
        }

        public void RefreshSettings()
        {
            foreach (var s in SettingsList)
            {
                s.RefreshSettings();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.ViewModels.Interfaces;

namespace Maps.UI.Views
{
    /// <summary>
    /// A core settings tab of the settings dialog: its settings view model, which it reads, checks and applies. The
    /// tab shows the view model through the application's templates, so each dialog gets views of its own.
    /// </summary>
    public class SettingsTab : ISettingsTabControl, IPluginDescriptor
    {
        public SettingsTab(string header, ISettings settings)
        {
            Header = header;
            Settings = settings;
        }

        public string Header { get; }

        public ISettings Settings { get; }

        public Guid PluginGuid => Guid.Empty;

        public bool IsValid => Settings.IsValid;

        public bool IsDirty => Settings.IsDirty;

        public event EventHandler AreSettingsChanged
        {
            add { Settings.AreSettingsChanged += value; }
            remove { Settings.AreSettingsChanged -= value; }
        }

        public IEnumerable<ApplySettingsResult> Apply()
        {
            return new[] { Settings.Apply() };
        }

        public void ImportSettings()
        {
            Settings.ImportSettings();
        }

        public void RefreshSettings()
        {
            Settings.RefreshSettings();
        }
    }
}

// Stand-in for the plug-in framework's settings page interface: reads, checks and applies a group of settings.
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.ViewModels.Interfaces
{
    public interface ISettings
    {
        bool IsValid { get; }

        bool IsDirty { get; }

        event EventHandler AreSettingsChanged;

        /// <summary>Loads the stored settings into the page.</summary>
        void ImportSettings();

        void RefreshSettings();

        ApplySettingsResult Apply();
    }
}

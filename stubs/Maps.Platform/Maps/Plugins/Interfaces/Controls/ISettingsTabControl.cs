// Stand-in for the plug-in framework's settings tab: its header, state, and applying or re-reading its settings.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Controls
{
    public interface ISettingsTabControl
    {
        string Header { get; }

        bool IsValid { get; }

        bool IsDirty { get; }

        event EventHandler AreSettingsChanged;

        IEnumerable<ApplySettingsResult> Apply();

        void ImportSettings();

        void RefreshSettings();
    }
}

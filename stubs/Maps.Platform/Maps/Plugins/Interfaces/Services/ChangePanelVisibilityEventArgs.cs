// Stand-in for the plug-in framework's request to show or hide a side panel during a workflow.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class ChangePanelVisibilityEventArgs : EventArgs
    {
        public ChangePanelVisibilityEventArgs(RequestedPanel requestedPanel, bool visible)
        {
            RequestedPanel = requestedPanel;
            Visible = visible;
        }

        public RequestedPanel RequestedPanel { get; }

        public bool Visible { get; }
    }
}

// Stand-in for the application core's interface of a plug-in's edit control for layer groups; CanServe gets the group's adapter.
using System;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Project
{
    public interface IGroupLayerEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(object layer);
    }
}

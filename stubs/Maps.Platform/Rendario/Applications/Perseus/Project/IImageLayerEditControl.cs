// Stand-in for the application core's interface of a plug-in's edit control for image layers.
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Project
{
    public interface IImageLayerEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(IImageLayer layer);
    }
}

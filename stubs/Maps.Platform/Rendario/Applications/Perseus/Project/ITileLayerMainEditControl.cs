// Stand-in for the application core's interface of a plug-in's main edit control for tile layers.
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerMainEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        string HeaderImageResourceString { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(ITileLayer layer);
    }
}

// Stand-in for the application core's interface of a plug-in's basic edit control for tile layers.
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        string HeaderImageResourceString { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }
    }
}

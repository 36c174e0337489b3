// Stand-in for the application core's interface of a plug-in's visualization control for visible layers; CanServe gets the layer's adapter.
using System;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Project
{
    public interface IVisibleLayerVisualizationEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(object layer);
    }
}

// Stand-in for the application core's interface of a plug-in's edit control for annotation layers.
using System;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Project
{
    public interface IAnnotationLayerEditControl
    {
        Guid PluginGuid { get; }

        string Header { get; }

        Control Control { get; }

        int RequestedPositionInUi { get; }

        bool CanServe(IAnnotationLayer layer);
    }
}

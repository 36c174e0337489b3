// Stand-in for the plug-in framework's provider of the icons shown next to layers.
using System;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerIconProvider
    {
        event EventHandler<LayerEventArgs> StatusIconChanged;

        Control GetIconControl(ILayer layer);

        Control GetStatusIconControl(ILayer layer);
    }
}

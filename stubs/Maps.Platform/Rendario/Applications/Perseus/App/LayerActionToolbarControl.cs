// Stand-in for the simulated microscope plug-in's control in the layer action toolbar: a plain control that shows the plug-in's name.
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    public class LayerActionToolbarControl : ContentControl, ILayerActionToolbarControl, IPluginDescriptor
    {
        public LayerActionToolbarControl(Guid pluginGuid, string pluginName)
        {
            PluginGuid = pluginGuid;
            Content = pluginName;
        }

        public Guid PluginGuid { get; }
    }
}

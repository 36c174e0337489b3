// Stand-in for the plug-in framework's notice that a plug-in's post-acquisition action was switched on or off.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class PostAcquisitionEventArgs : EventArgs
    {
        public PostAcquisitionEventArgs(string name, Guid pluginGuid, bool isActive)
        {
            Name = name;
            PluginGuid = pluginGuid;
            IsActive = isActive;
        }

        public string Name { get; }

        public Guid PluginGuid { get; }

        public bool IsActive { get; }
    }
}

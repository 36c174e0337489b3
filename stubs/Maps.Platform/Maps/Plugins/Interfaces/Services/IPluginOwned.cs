// Stand-in for the plug-in framework's mark of an object that a plug-in owns.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IPluginOwned
    {
        Guid PluginGuid { get; }
    }
}

// Stand-in for the plug-in framework's mark of what belongs to a plug-in (Guid.Empty for the core).
using System;

namespace Maps.Plugins.Interfaces
{
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }
}

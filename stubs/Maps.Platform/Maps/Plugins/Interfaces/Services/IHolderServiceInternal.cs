// Stand-in for the plug-in framework's holder service as the core sees it: the current holder layer.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderServiceInternal : IHolderService
    {
        HolderLayer CurrentHolderLayer { get; }

        event EventHandler CurrentHolderChanged;
    }
}

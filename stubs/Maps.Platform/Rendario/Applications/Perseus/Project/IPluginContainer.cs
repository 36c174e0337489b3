// Stand-in for the application core's plug-in container: the loaded plug-ins and the services they offer.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface IPluginContainer
    {
        IReadOnlyDictionary<Guid, IPluginFactory> Plugins { get; }

        IPluginFactory GetPlugin(Guid pluginGuid);

        /// <summary>The services of type T of every active plug-in.</summary>
        IEnumerable<T> GetServices<T>() where T : class;

        T GetService<T>() where T : class;

        T GetService<T>(Func<T, bool> predicate) where T : class;

        /// <summary>The service of type T of the plug-in of the current microscope.</summary>
        T GetCurrentService<T>() where T : class;

        /// <summary>The tile layer manager of the plug-in owning the layer.</summary>
        ITileLayerManager GetTileLayerManager(IVisibleLayer layer);

        ITileLayerManager GetTileLayerManager(ITileLayer layer);
    }
}

// Stand-in for the application core's plug-in container: keeps the plug-ins added to it and finds services among
// the active ones; the current plug-in is the one of the connected microscope.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public class PluginContainer : IPluginContainer
    {
        private readonly Dictionary<Guid, IPluginFactory> plugins = new Dictionary<Guid, IPluginFactory>();

        public IReadOnlyDictionary<Guid, IPluginFactory> Plugins => plugins;

        /// <summary>The GUID of the plug-in of the current microscope.</summary>
        public Guid CurrentPlugin { get; set; }

        public void AddPlugin(IPluginFactory plugin)
        {
            plugins[plugin.PluginGuid] = plugin;
        }

        public IPluginFactory GetPlugin(Guid pluginGuid)
        {
            return plugins.TryGetValue(pluginGuid, out IPluginFactory plugin) ? plugin : null;
        }

        public IEnumerable<T> GetServices<T>() where T : class
        {
            return plugins.Values.Where(p => p.Active).SelectMany(p => p.GetServices<T>()).ToList();
        }

        public T GetService<T>() where T : class
        {
            return GetServices<T>().FirstOrDefault();
        }

        public T GetService<T>(Func<T, bool> predicate) where T : class
        {
            return GetServices<T>().FirstOrDefault(predicate);
        }

        public T GetCurrentService<T>() where T : class
        {
            return PluginServices<T>(CurrentPlugin).FirstOrDefault();
        }

        public ITileLayerManager GetTileLayerManager(IVisibleLayer layer)
        {
            return PluginServices<ITileLayerManager>(layer.PluginGuid).FirstOrDefault();
        }

        public ITileLayerManager GetTileLayerManager(ITileLayer layer)
        {
            // No layer (the current layer is none or not a tile set) has no tile layer manager.
            return layer == null ? null : PluginServices<ITileLayerManager>(layer.PluginGuid).FirstOrDefault();
        }

        private IEnumerable<T> PluginServices<T>(Guid pluginGuid) where T : class
        {
            var plugin = GetPlugin(pluginGuid);
            return plugin != null && plugin.Active ? plugin.GetServices<T>() : Enumerable.Empty<T>();
        }
    }
}

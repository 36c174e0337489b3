// Stand-in for the plug-in framework's adapter factory: CreateAdapter shows a core layer, template or project
// to plug-ins. A layer keeps one adapter while it lives, so adapters of one layer are the same object.
using System.Runtime.CompilerServices;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Data.Projects.Adapters;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data
{
    public static class Adapters
    {
        private static readonly ConditionalWeakTable<object, object> adapters = new ConditionalWeakTable<object, object>();

        public static ILayer CreateAdapter(this ILayer layer)
        {
            switch (layer)
            {
                case null:
                    return null;
                case LayerAdapter adapter:
                    return adapter;
                case TileLayer tileLayer:
                    return CreateAdapter(tileLayer);
                case ILayerGroup group:
                    return CreateAdapter(group);
                case IVisibleLayer visibleLayer:
                    return CreateAdapter(visibleLayer);
                default:
                    return (ILayer)adapters.GetValue(layer, l => new LayerAdapter((ILayer)l));
            }
        }

        public static ILayerGroup CreateAdapter(this ILayerGroup group)
        {
            if (group == null || group is LayerAdapter)
            {
                return group;
            }
            return (ILayerGroup)adapters.GetValue(group, g => new LayerGroupAdapter((ILayerGroup)g));
        }

        public static IVisibleLayer CreateAdapter(this IVisibleLayer layer)
        {
            if (layer == null || layer is LayerAdapter)
            {
                return layer;
            }
            if (layer is TileLayer tileLayer)
            {
                return CreateAdapter(tileLayer);
            }
            return (IVisibleLayer)adapters.GetValue(layer, l => CreateVisibleLayerAdapter((IVisibleLayer)l));
        }

        /// <summary>An adapter that carries every interface of its layer.</summary>
        private static VisibleLayerAdapter CreateVisibleLayerAdapter(IVisibleLayer layer)
        {
            switch (layer)
            {
                case ImageLayerBase imageLayer:
                    return new ImageLayerAdapter(imageLayer);
                case IMultiChannelVisibleLayer multiChannelLayer:
                    return new MultiChannelVisibleLayerAdapter(multiChannelLayer);
                case AnnotationLayer annotationLayer:
                    return new AnnotationLayerAdapter(annotationLayer);
                case IFontFormatLayer _:
                    return new FontFormatLayerAdapter(layer);
                default:
                    return new VisibleLayerAdapter(layer);
            }
        }

        public static ITileLayer CreateAdapter(this TileLayer tileLayer)
        {
            return tileLayer == null ? null : (ITileLayer)adapters.GetValue(tileLayer, l => new TileLayerAdapter((TileLayer)l));
        }

        public static ITileSetTemplate CreateAdapter(this TileSetTemplate template)
        {
            return template == null ? null : (ITileSetTemplate)adapters.GetValue(template, t => new TileSetTemplateAdapter((TileSetTemplate)t));
        }

        /// <summary>The core layer that an adapter shows, or the layer itself when it is no adapter.</summary>
        public static ILayer GetLayerForAdapter(this ILayer layer)
        {
            return layer is LayerAdapter adapter ? adapter.Layer : layer;
        }

        public static TileLayer GetTileLayerForAdapter(this ITileLayer tileLayer)
        {
            return (tileLayer as TileLayerAdapter)?.TileLayer;
        }

        public static ProjectAdapter CreateAdapter(this PerseusProject project)
        {
            return project == null ? null : (ProjectAdapter)adapters.GetValue(project, p => new ProjectAdapter((PerseusProject)p));
        }
    }
}

// Stand-in for a layer action list of the layer action panel: the layers of one kind, named after it.
using System;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerActionList : ILayerActionListInternal
    {
        public LayerActionList(Type layerType)
        {
            LayerType = layerType;
        }

        /// <summary>The type of the core layers in the list.</summary>
        public Type LayerType { get; }

        /// <summary>Raised by no stand-in: a list's kind does not change.</summary>
        public event EventHandler FilterChanged
        {
            add { }
            remove { }
        }

        public bool Filter(ILayer layer)
        {
            return layer.GetLayerForAdapter()?.GetType() == LayerType;
        }

        public override string ToString()
        {
            return LayerType.Name;
        }
    }
}

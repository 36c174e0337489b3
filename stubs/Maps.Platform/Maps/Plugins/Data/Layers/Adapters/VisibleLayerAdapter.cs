// Stand-in for the plug-in framework's visible layer adapter: shows a core layer drawn on the stage to plug-ins
// (the viewer centres and turns on it); every member passes to the layer.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class VisibleLayerAdapter : LayerAdapter, IVisibleLayer
    {
        public VisibleLayerAdapter(IVisibleLayer layer)
            : base(layer)
        {
            VisibleLayer = layer;
        }

        public IVisibleLayer VisibleLayer { get; }

        public Guid PluginGuid => VisibleLayer.PluginGuid;

        public Rendario.Applications.SAL.Position StagePosition
        {
            get => VisibleLayer.StagePosition;
            set => VisibleLayer.StagePosition = value;
        }

        public Rendario.Types.Angle LayerRotation
        {
            get => VisibleLayer.LayerRotation;
            set => VisibleLayer.LayerRotation = value;
        }

        public System.Collections.ObjectModel.ObservableCollection<TransformData> TransformHistory => VisibleLayer.TransformHistory;

        public double? AdditiveOpacity
        {
            get => VisibleLayer.AdditiveOpacity;
            set => VisibleLayer.AdditiveOpacity = value;
        }

        public bool IsDotDrawn
        {
            get => VisibleLayer.IsDotDrawn;
            set => VisibleLayer.IsDotDrawn = value;
        }

        public Rendario.Applications.SAL.Position GetTransformedOrigin() => VisibleLayer.GetTransformedOrigin();

        public FovRectangle GetVisibleBounds() => VisibleLayer.GetVisibleBounds();
    }
}

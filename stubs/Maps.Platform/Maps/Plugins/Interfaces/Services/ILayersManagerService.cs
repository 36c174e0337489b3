// Stand-in for the plug-in framework's layer management: finds, creates, moves and deletes layers of the
// current project and reports it.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerAdded;

        event EventHandler<LayerEventArgs> LayerRemoved;

        event EventHandler<LayerEventArgs> LayerMoved;

        ILayer FindLayer(Guid guid);

        ILayerGroup CreateLayerGroup(string name, ILayerGroup parent, bool makeNameUnique);

        void DeleteLayer(ILayer layer);

        void DeleteChannel(Guid layerGuid, Guid channelGuid);

        void MoveLayer(ILayer layer, ILayerGroup newParent, int? index);

        bool IsLayerInHiddenGroupLayer(ILayer layer);

        /// <summary>Throws a ValidationException when the name is empty or another layer already has it.</summary>
        void VerifyLayerDisplayName(ILayer layer, string displayName);
    }
}

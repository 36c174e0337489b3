// Stand-in for the plug-in framework's layer management over the layer tree of the current project: finds
// layers by Guid (handing out their plug-in adapters), moves and deletes them within their groups and the project's top groups, checks names
// and hidden parents, and reports each change (a layer added to or removed from the open project, with what it holds, as
// the project watcher sees it enter or leave). Making a group and deleting a channel are the core's work and are given to it.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayersManagerService : ILayersManagerService
    {
        private readonly Func<IEnumerable<ILayerGroup>> rootGroups;
        private readonly Func<ILayer, ILayer> createAdapter;
        private readonly Func<string, ILayerGroup, ILayerGroup> createGroup;
        private readonly Action<Guid, Guid> deleteChannel;

        /// <param name="rootGroups">The top layer groups of the current project.</param>
        /// <param name="createAdapter">Makes the plug-in view (adapter) of a layer.</param>
        /// <param name="createGroup">Makes a layer group of that name in the parent (null: at the top) of the project.</param>
        /// <param name="deleteChannel">Deletes a channel (second Guid) of a layer (first Guid).</param>
        /// <param name="projectWatcher">Tells each layer that enters or leaves the open project.</param>
        public LayersManagerService(Func<IEnumerable<ILayerGroup>> rootGroups, Func<ILayer, ILayer> createAdapter,
            Func<string, ILayerGroup, ILayerGroup> createGroup, Action<Guid, Guid> deleteChannel, IProjectWatcher projectWatcher)
        {
            this.rootGroups = rootGroups;
            this.createAdapter = createAdapter;
            this.createGroup = createGroup;
            this.deleteChannel = deleteChannel;
            projectWatcher.LayerAdded += (sender, e) =>
            {
                foreach (ILayer layer in PerseusProject.Flatten((ILayer)sender))
                {
                    LayerAdded?.Invoke(this, new LayerEventArgs(createAdapter(layer)));
                }
            };
            // A cleared list (a reset) names no layer.
            projectWatcher.LayerRemoved += (sender, e) =>
            {
                foreach (ILayer layer in sender is ILayer removed ? PerseusProject.Flatten(removed) : Enumerable.Empty<ILayer>())
                {
                    LayerRemoved?.Invoke(this, new LayerEventArgs(createAdapter(layer)));
                }
            };
        }

        public event EventHandler<LayerEventArgs> LayerAdded;

        public event EventHandler<LayerEventArgs> LayerRemoved;

        public event EventHandler<LayerEventArgs> LayerMoved;

        public ILayer FindLayer(Guid guid)
        {
            ILayer layer = Find(guid, out _);
            return layer == null ? null : createAdapter(layer);
        }

        public ILayerGroup CreateLayerGroup(string name, ILayerGroup parent, bool makeNameUnique)
        {
            ILayerGroup parentGroup = parent == null ? null : Find(parent.Guid, out _) as ILayerGroup;
            if (makeNameUnique)
            {
                var names = new HashSet<string>(AllLayers().Select(l => l.DisplayName));
                string unique = name;
                for (int i = 2; names.Contains(unique); i++)
                {
                    unique = $"{name} ({i})";
                }
                name = unique;
            }
            ILayerGroup group = createGroup(name, parentGroup);
            return createAdapter(group) as ILayerGroup ?? group;
        }

        public void DeleteLayer(ILayer layer)
        {
            ILayer found = Find(layer.Guid, out ILayerGroup parent);
            if (found == null)
            {
                return;
            }
            Siblings(parent).Remove(found);
        }

        public void DeleteChannel(Guid layerGuid, Guid channelGuid)
        {
            deleteChannel(layerGuid, channelGuid);
        }

        public void MoveLayer(ILayer layer, ILayerGroup newParent, int? index)
        {
            ILayer found = Find(layer.Guid, out ILayerGroup oldParent);
            var target = newParent == null ? null : Find(newParent.Guid, out _) as ILayerGroup;
            if (found == null || (newParent != null && target == null))
            {
                return;
            }
            Siblings(oldParent).Remove(found);
            System.Collections.IList siblings = Siblings(target);
            siblings.Insert(Math.Max(0, Math.Min(index ?? siblings.Count, siblings.Count)), found);
            LayerMoved?.Invoke(this, new LayerEventArgs(createAdapter(found)));
        }

        public bool IsLayerInHiddenGroupLayer(ILayer layer)
        {
            // No layer is in no group.
            if (layer == null)
            {
                return false;
            }

            foreach (ILayerGroup root in rootGroups())
            {
                if (root.Guid == layer.Guid)
                {
                    return false;
                }
                List<ILayerGroup> path = PathTo(root, layer.Guid);
                if (path != null)
                {
                    return path.Any(g => !g.Visible);
                }
            }
            return false;
        }

        public void VerifyLayerDisplayName(ILayer layer, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ValidationException("Name must not be empty");
            }
            if (AllLayers().Any(l => l.Guid != layer.Guid && l.DisplayName == displayName))
            {
                throw new ValidationException("Name must be unique");
            }
        }

        /// <summary>The layers of the group, or the project's top groups for none.</summary>
        private System.Collections.IList Siblings(ILayerGroup parent)
        {
            return parent == null ? (System.Collections.IList)rootGroups() : (System.Collections.IList)parent.Layers;
        }

        private ILayer Find(Guid guid, out ILayerGroup parent)
        {
            parent = null;
            foreach (ILayerGroup root in rootGroups())
            {
                if (root.Guid == guid)
                {
                    return root;
                }
                List<ILayerGroup> path = PathTo(root, guid);
                if (path != null)
                {
                    parent = path.Last();
                    return parent.Layers.First(l => l.Guid == guid);
                }
            }
            return null;
        }

        /// <summary>The groups from the root down to the parent of the layer, or null when it is not below the root.</summary>
        private static List<ILayerGroup> PathTo(ILayerGroup group, Guid guid)
        {
            foreach (ILayer child in group.Layers)
            {
                if (child.Guid == guid)
                {
                    return new List<ILayerGroup> { group };
                }
                if (child is ILayerGroup childGroup)
                {
                    List<ILayerGroup> path = PathTo(childGroup, guid);
                    if (path != null)
                    {
                        path.Insert(0, group);
                        return path;
                    }
                }
            }
            return null;
        }

        private IEnumerable<ILayer> AllLayers()
        {
            var stack = new Stack<ILayer>(rootGroups());
            while (stack.Count > 0)
            {
                ILayer layer = stack.Pop();
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (ILayer child in group.Layers)
                    {
                        stack.Push(child);
                    }
                }
            }
        }
    }
}

// Stand-in for the application core's project watcher: follows the project service's current project, its layer
// tree and its layers' property changes, and tells them by kind of layer. The tile events (changed, deleted, image
// changed or renamed, layer reset) come from tile layers themselves and are not raised by the stand-in.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectWatcher : IProjectWatcher
    {
        private readonly object sync = new object();
        private readonly List<ILayer> watchedLayers = new List<ILayer>();
        private readonly List<INotifyCollectionChanged> watchedCollections = new List<INotifyCollectionChanged>();
        private PerseusProject project;

        public ProjectWatcher(IProjectService projectService)
        {
            projectService.CurrentProjectChanged += ProjectService_CurrentProjectChanged;
            Watch(projectService.CurrentProject);
        }

        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        public event EventHandler CurrentLayerChanged;

        public event EventHandler<HolderChangedEventArgs> HolderChanged;

        public event EventHandler LayerAdded;

        public event EventHandler LayerRemoved;

        public event EventHandler LayerMoved;

        public event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;

        public event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;

        public event EventHandler<TileLayerResetEventArgs> TileLayerReset;

        public event EventHandler<TileChangedEventArgs> TileChanged;

        public event EventHandler<TileDeletedEventArgs> TileDeleted;

        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;

        public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;

        public event EventHandler<PropertyChangedEventArgs> AnnotationLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> MeasurementLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> PreviewLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> ImagePyramidLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> ImageLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> LargeImageLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> HolderLayerChanged;

        public event EventHandler<PropertyChangedEventArgs> HolderFiducialChanged;

        private void ProjectService_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            Watch(e.CurrentProject);
            ProjectChanged?.Invoke(this, new ProjectChangeEventArgs());
        }

        private void Watch(PerseusProject newProject)
        {
            lock (sync)
            {
                if (project != null)
                {
                    project.PropertyChanged -= Project_PropertyChanged;
                }
                project = newProject;
                if (project != null)
                {
                    project.PropertyChanged += Project_PropertyChanged;
                }
                WatchLayers();
            }
        }

        /// <summary>Follows every layer collection and layer of the tree, and nothing else.</summary>
        private void WatchLayers()
        {
            lock (sync)
            {
                foreach (var collection in watchedCollections)
                {
                    collection.CollectionChanged -= Layers_CollectionChanged;
                }
                foreach (var layer in watchedLayers)
                {
                    layer.PropertyChanged -= Layer_PropertyChanged;
                }
                watchedCollections.Clear();
                watchedLayers.Clear();
                if (project == null)
                {
                    return;
                }
                watchedCollections.Add(project.LayerGroups);
                watchedCollections.AddRange(project.AllLayers<ILayerGroup>().Select(g => g.Layers));
                watchedLayers.AddRange(project.AllLayers<ILayer>());
                foreach (var collection in watchedCollections)
                {
                    collection.CollectionChanged += Layers_CollectionChanged;
                }
                foreach (var layer in watchedLayers)
                {
                    layer.PropertyChanged += Layer_PropertyChanged;
                }
            }
        }

        private void Project_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PerseusProject.CurrentLayer))
            {
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (e.PropertyName == nameof(PerseusProject.Holder))
            {
                HolderChanged?.Invoke(this, new HolderChangedEventArgs(((PerseusProject)sender).Holder));
            }
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            WatchLayers();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    RaiseForEach(LayerMoved, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    LayerRemoved?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    RaiseForEach(LayerRemoved, e.OldItems);
                    RaiseForEach(LayerAdded, e.NewItems);
                    break;
            }
        }

        private void RaiseForEach(EventHandler handler, System.Collections.IList layers)
        {
            foreach (var layer in layers?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                handler?.Invoke(layer, EventArgs.Empty);
            }
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is LayerGroup group)
            {
                GroupPropertyChanged?.Invoke(group, new GroupPropertyChangedEventArgs(group, e));
            }
            else if (sender is TileLayer tileLayer)
            {
                TileLayerChanged?.Invoke(tileLayer, new TileLayerChangedEventArgs(tileLayer, e));
            }
            else
            {
                KindEvent(sender)?.Invoke(sender, e);
            }
        }

        private EventHandler<PropertyChangedEventArgs> KindEvent(object layer)
        {
            if (layer is AnnotationLayer)
            {
                return AnnotationLayerChanged;
            }
            if (layer is MeasurementLayer)
            {
                return MeasurementLayerChanged;
            }
            if (layer is PreviewLayer)
            {
                return PreviewLayerChanged;
            }
            if (layer is ImagePyramidLayer)
            {
                return ImagePyramidLayerChanged;
            }
            if (layer is LargeImageLayer)
            {
                return LargeImageLayerChanged;
            }
            if (layer is ImageLayer)
            {
                return ImageLayerChanged;
            }
            if (layer is HolderLayer)
            {
                return HolderLayerChanged;
            }
            if (layer is HolderFiducialLayer)
            {
                return HolderFiducialChanged;
            }
            return null;
        }
    }
}

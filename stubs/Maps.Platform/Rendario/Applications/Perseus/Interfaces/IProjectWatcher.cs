// Stand-in for the application core's project watcher: tells about changes of the current project and its layers.
// The sender of the layer events is the layer.
using System;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectWatcher
    {
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        event EventHandler CurrentLayerChanged;

        event EventHandler<HolderChangedEventArgs> HolderChanged;

        event EventHandler LayerAdded;

        event EventHandler LayerRemoved;

        event EventHandler LayerMoved;

        event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;

        event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;

        event EventHandler<TileLayerResetEventArgs> TileLayerReset;

        event EventHandler<TileChangedEventArgs> TileChanged;

        event EventHandler<TileDeletedEventArgs> TileDeleted;

        event EventHandler<TileImageChangedEventArgs> TileImageChanged;

        event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;

        event EventHandler<PropertyChangedEventArgs> AnnotationLayerChanged;

        event EventHandler<PropertyChangedEventArgs> MeasurementLayerChanged;

        event EventHandler<PropertyChangedEventArgs> PreviewLayerChanged;

        event EventHandler<PropertyChangedEventArgs> ImagePyramidLayerChanged;

        event EventHandler<PropertyChangedEventArgs> ImageLayerChanged;

        event EventHandler<PropertyChangedEventArgs> LargeImageLayerChanged;

        event EventHandler<PropertyChangedEventArgs> HolderLayerChanged;

        event EventHandler<PropertyChangedEventArgs> HolderFiducialChanged;
    }
}

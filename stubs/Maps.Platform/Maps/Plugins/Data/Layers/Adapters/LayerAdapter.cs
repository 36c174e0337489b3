// Stand-in for the plug-in framework's layer adapter: shows a core layer to plug-ins. Every member passes to the
// layer; two adapters of one layer are equal.
using System;
using System.ComponentModel;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class LayerAdapter : ILayer
    {
        public LayerAdapter(ILayer layer)
        {
            Layer = layer;
        }

        /// <summary>The adapted core layer.</summary>
        public ILayer Layer { get; }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add => Layer.PropertyChanged += value;
            remove => Layer.PropertyChanged -= value;
        }

        public Guid Guid => Layer.Guid;

        public string DisplayName
        {
            get => Layer.DisplayName;
            set => Layer.DisplayName = value;
        }

        public LayerPermission Permissions => Layer.Permissions;

        public double Opacity
        {
            get => Layer.Opacity;
            set => Layer.Opacity = value;
        }

        public bool Visible
        {
            get => Layer.Visible;
            set => Layer.Visible = value;
        }

        public bool ParentVisible => Layer.ParentVisible;

        public bool IsSelected
        {
            get => Layer.IsSelected;
            set => Layer.IsSelected = value;
        }

        public bool IsExpanded
        {
            get => Layer.IsExpanded;
            set => Layer.IsExpanded = value;
        }

        public bool HiddenInTreeview => Layer.HiddenInTreeview;

        public string ProjectFileSystemPath => Layer.ProjectFileSystemPath;

        public void UpdateVisibilityFromParent(bool parentVisible) => Layer.UpdateVisibilityFromParent(parentVisible);

        public override bool Equals(object obj) => obj is LayerAdapter other && ReferenceEquals(other.Layer, Layer);

        public override int GetHashCode() => Layer.GetHashCode();

        public override string ToString() => Layer.DisplayName;
    }
}

// Stand-in for the application core's layer group: a named, visible layer that holds other layers; hiding the
// group hides what it holds.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    public class LayerGroup : ILayerGroup
    {
        private string displayName;
        private double opacity = 1.0;
        private bool visible = true;
        private bool parentVisible = true;
        private bool isSelected;
        private bool isExpanded;

        public LayerGroup()
            : this(Guid.NewGuid())
        {
        }

        public LayerGroup(Guid guid)
        {
            Guid = guid;
            Layers.CollectionChanged += Layers_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; }

        public ObservableCollection<ILayer> Layers { get; } = new ObservableCollection<ILayer>();

        public LayerPermission Permissions { get; set; } = LayerPermission.All;

        public bool HiddenInTreeview { get; set; }

        /// <summary>The group's folder, relative to the project folder.</summary>
        public string ProjectFileSystemPath => Path.Combine("Layers", Guid.ToString());

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value); }
        }

        public double Opacity
        {
            get { return opacity; }
            set { Set(ref opacity, value); }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (Set(ref visible, value))
                {
                    UpdateChildren();
                }
            }
        }

        public bool ParentVisible
        {
            get { return parentVisible; }
            private set { Set(ref parentVisible, value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value); }
        }

        public void UpdateVisibilityFromParent(bool parentVisible)
        {
            ParentVisible = parentVisible;
            UpdateChildren();
        }

        /// <summary>
        /// Copies the group's settings and its nested groups into a new group. The stand-in cannot clone the other
        /// kinds of layers, so it copies none of them, with or without tile layers; the caller copies tile layers.
        /// </summary>
        public LayerGroup Copy(bool includeTileLayers, bool newGuid)
        {
            var copy = new LayerGroup(newGuid ? Guid.NewGuid() : Guid)
            {
                DisplayName = DisplayName,
                Opacity = Opacity,
                Visible = Visible,
                Permissions = Permissions,
                HiddenInTreeview = HiddenInTreeview
            };
            foreach (var group in Layers.Where(l => l.GetType() == typeof(LayerGroup)).Cast<LayerGroup>())
            {
                copy.Layers.Add(group.Copy(includeTileLayers, newGuid));
            }
            return copy;
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ILayer layer in e.NewItems)
                {
                    layer.UpdateVisibilityFromParent(Visible && ParentVisible);
                }
            }
        }

        private void UpdateChildren()
        {
            foreach (var layer in Layers)
            {
                layer.UpdateVisibilityFromParent(Visible && ParentVisible);
            }
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

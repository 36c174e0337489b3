// Stand-in for the application core's layer group: a named, visible layer that holds other layers; hiding the
// group hides what it holds.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Interfaces;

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
        /// Copies the group's settings and what it holds into a new group: its nested groups, images, annotations,
        /// measurements and grid squares, and its tile sets when <paramref name="includeTileLayers"/> is set. Each
        /// copied layer has a new Guid and a copy of the files in its folder (an image of its image file too).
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
            string projectFolder = MapsServices.GetService<IProjectService>()?.CurrentProject?.FileSystemLocation;
            foreach (ILayer layer in Layers)
            {
                if (layer.GetType() == typeof(LayerGroup))
                {
                    copy.Layers.Add(((LayerGroup)layer).Copy(includeTileLayers, newGuid));
                }
                else if (layer is ImageLayerBase || layer is AnnotationLayer || layer is MeasurementLayer || layer is GridSquaresLayer
                    || (includeTileLayers && layer is TileLayer))
                {
                    copy.Layers.Add(CopyWithFiles((VisibleLayerBase)layer, projectFolder));
                }
            }
            return copy;
        }

        private static VisibleLayerBase CopyWithFiles(VisibleLayerBase layer, string projectFolder)
        {
            var copy = (VisibleLayerBase)layer.Copy();
            if (projectFolder == null)
            {
                return copy;
            }
            string folder = Path.Combine(projectFolder, layer.ProjectFileSystemPath);
            string copyFolder = Path.Combine(projectFolder, copy.ProjectFileSystemPath);
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0])
            {
                string target = Path.Combine(copyFolder, file.Substring(folder.Length).TrimStart('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            if (layer is ImageLayer image && File.Exists(image.GetFullImagePath(projectFolder)))
            {
                ((ImageLayer)copy).FileName = Path.Combine(copy.ProjectFileSystemPath, Path.GetFileName(image.FileName));
                Directory.CreateDirectory(copyFolder);
                File.Copy(image.GetFullImagePath(projectFolder), Path.Combine(projectFolder, ((ImageLayer)copy).FileName), true);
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

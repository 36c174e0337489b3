// Stand-in for the application core's base of layers drawn on the stage: keeps its values, raises their changes (a change of its
// transform history or of one of its transforms too), computes its bounds.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    public abstract class VisibleLayerBase : IVisibleLayer, IDragLayer
    {
        private string displayName;
        private double opacity = 1.0;
        private bool visible = true;
        private bool parentVisible = true;
        private bool isSelected;
        private bool isExpanded;
        private Position stagePosition = new Position(new Rendario.Common.Quantities.Length(0), new Rendario.Common.Quantities.Length(0), null, new Rendario.Common.Quantities.Angle(0), null);
        private Angle layerRotation = new Angle(0);
        private double? additiveOpacity;
        private bool isDotDrawn;

        protected VisibleLayerBase()
        {
            Guid = Guid.NewGuid();
            ProjectFileSystemPath = Guid.ToString("N");
            TransformHistory.CollectionChanged += TransformHistory_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; }

        public Guid PluginGuid { get; set; }

        public string DisplayName
        {
            get => displayName;
            set => Set(ref displayName, value);
        }

        public LayerPermission Permissions { get; set; } = LayerPermission.All;

        public double Opacity
        {
            get => opacity;
            set => Set(ref opacity, value);
        }

        public bool Visible
        {
            get => visible;
            set
            {
                if (Set(ref visible, value))
                {
                    UpdateChildrenVisibility();
                }
            }
        }

        public bool ParentVisible
        {
            get => parentVisible;
            private set => Set(ref parentVisible, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }

        public bool IsExpanded
        {
            get => isExpanded;
            set => Set(ref isExpanded, value);
        }

        public bool HiddenInTreeview { get; set; }

        /// <summary>The layer's folder, relative to the project folder; by default named after its Guid.</summary>
        public string ProjectFileSystemPath { get; set; }

        /// <summary>Where the layer is; setting it always notifies, as callers change the returned position in place.</summary>
        public Position StagePosition
        {
            get => stagePosition;
            set
            {
                stagePosition = value;
                OnPropertyChanged();
            }
        }

        public Angle LayerRotation
        {
            get => layerRotation;
            set => Set(ref layerRotation, value);
        }

        public ObservableCollection<TransformData> TransformHistory { get; } = new ObservableCollection<TransformData>();

        public double? AdditiveOpacity
        {
            get => additiveOpacity;
            set => Set(ref additiveOpacity, value);
        }

        public bool IsDotDrawn
        {
            get => isDotDrawn;
            set => Set(ref isDotDrawn, value);
        }

        /// <summary>Child layers drawn with this one (a tile set's preview, for example).</summary>
        public ObservableCollection<ILayer> Layers { get; } = new ObservableCollection<ILayer>();

        /// <summary>Whether the viewer draws the children first and this layer over them.</summary>
        public bool PaintOverChildren { get; set; }

        /// <summary>Width of the layer on the stage; the bounds are centred on the stage position.</summary>
        public virtual Length TotalHfw => Length.Zero;

        public virtual Length TotalVfw => Length.Zero;

        public virtual bool CanMove => true;

        public virtual bool CanResize => false;

        public int DragPointRadius { get; set; }

        public List<DragHandlerPoint> DragPoints { get; } = new List<DragHandlerPoint>();

        public EventHandler DragStarted { get; set; }

        public EventHandler<LayerDraggingEventArgs> Dragging { get; set; }

        public EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }

        public EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }

        public void UpdateVisibilityFromParent(bool parentVisible)
        {
            ParentVisible = parentVisible;
            UpdateChildrenVisibility();
        }

        /// <summary>The stage position moved by the layer's transform history.</summary>
        public Position GetTransformedOrigin()
        {
            var origin = new Point(StagePosition.X?.Value ?? 0, StagePosition.Y?.Value ?? 0);
            var moved = TransformHistory.Aggregate().Transform(origin);
            return new Position(new Rendario.Common.Quantities.Length(moved.X), new Rendario.Common.Quantities.Length(moved.Y), StagePosition.Z, StagePosition.R, StagePosition.T);
        }

        /// <summary>The untransformed, unrotated outline of the layer: TotalHfw by TotalVfw around the stage position.</summary>
        public virtual FovRectangle GetVisibleBounds()
        {
            var center = new PointLength(StagePosition.X?.Value ?? 0, StagePosition.Y?.Value ?? 0, LinearUnit.Meters);
            return FovRectangleFactory.Create(center, new SizeLength(TotalHfw, TotalVfw));
        }

        /// <summary>A new layer with this one's values and a new Guid.</summary>
        public abstract IDragLayer Copy();

        /// <summary>Takes over the size and position of <paramref name="resizedLayer"/>, a resized copy of this layer.</summary>
        public virtual void Resize(IDragLayer resizedLayer, bool left, bool top, bool raiseResized, PerseusProject project)
        {
            StagePosition = ((VisibleLayerBase)resizedLayer).StagePosition;
        }

        protected void CopyTo(VisibleLayerBase copy)
        {
            copy.PluginGuid = PluginGuid;
            copy.DisplayName = DisplayName;
            copy.Permissions = Permissions;
            copy.Opacity = Opacity;
            copy.Visible = Visible;
            copy.IsExpanded = IsExpanded;
            copy.HiddenInTreeview = HiddenInTreeview;
            copy.StagePosition = new Position(StagePosition.X, StagePosition.Y, StagePosition.Z, StagePosition.R, StagePosition.T);
            copy.LayerRotation = LayerRotation;
            copy.AdditiveOpacity = AdditiveOpacity;
            copy.PaintOverChildren = PaintOverChildren;
            foreach (TransformData transform in TransformHistory)
            {
                copy.TransformHistory.Add(new TransformData(transform.Transform, transform.Description, transform.Points));
            }
        }

        private void TransformHistory_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (TransformData transform in e.OldItems ?? new TransformData[0])
            {
                transform.Changed -= Transform_Changed;
            }
            foreach (TransformData transform in TransformHistory)
            {
                transform.Changed -= Transform_Changed;
                transform.Changed += Transform_Changed;
            }
            OnPropertyChanged(nameof(TransformHistory));
        }

        private void Transform_Changed(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(TransformHistory));
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void UpdateChildrenVisibility()
        {
            foreach (ILayer child in Layers)
            {
                child.UpdateVisibilityFromParent(Visible && ParentVisible);
            }
        }
    }
}

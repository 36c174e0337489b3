// Stand-in for the display client's layer that the user can move, rotate and resize with the mouse; its drag events are delegates that the drag handler raises.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Imaging.DisplayClient
{
    public interface IDragLayer : IVisibleLayer
    {
        bool CanMove { get; }

        bool CanResize { get; }

        /// <summary>Total horizontal field width.</summary>
        Rendario.Types.Length TotalHfw { get; }

        /// <summary>Total vertical field width.</summary>
        Rendario.Types.Length TotalVfw { get; }

        /// <summary>The handles drawn on the layer, in viewer coordinates.</summary>
        List<DragHandlerPoint> DragPoints { get; }

        /// <summary>The radius in pixels within which a handle is hit.</summary>
        int DragPointRadius { get; set; }

        EventHandler DragStarted { get; set; }

        EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }

        EventHandler<LayerDraggingEventArgs> Dragging { get; set; }

        EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }

        IDragLayer Copy();

        /// <summary>Takes the size and position of resized, a resized copy of this layer.</summary>
        void Resize(IDragLayer resized, bool fromLeft, bool fromTop, bool keepAspectRatio, PerseusProject project);
    }
}

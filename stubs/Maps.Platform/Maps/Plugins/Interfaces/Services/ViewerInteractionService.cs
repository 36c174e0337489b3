// Stand-in for the plug-in framework's viewer interactions: a plug-in requests an area, line, free-hand line or
// stage point (the viewer switches to the matching tool); what the user draws in the viewer is passed back to the
// requester. Once the area, line or free-hand line that a request started is drawn, the viewer is asked (after it has
// finished with the drawing) to return to its default tool; what the user draws with the viewer's own tools leaves
// the tool alone. A request left unfinished (the tool changed before it was drawn; for stage points, before the tool was
// left) is reported as cancelled, and ends the request.
using System;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerInteractionService : IViewerInteractionService
    {
        // The completion event of the interaction a request started and that is not yet drawn or cancelled (stage points
        // stay requested until the tool is left).
        private string requested;

        public event EventHandler AreaSelectionRequested;

        public event EventHandler LineSelectRequested;

        public event EventHandler FreeHandLineRequested;

        public event EventHandler<StagePointGraphic> StagePointRequested;

        public event EventHandler ResetToDefaultControlRequested;

        public event EventHandler<AreaSelectionDetails> AreaSelectionCompleted;

        public event EventHandler<LineSelectEventArgs> LineSelectCompleted;

        public event EventHandler<FreeHandStageCoordinates> FreeHandLineCompleted;

        public event EventHandler<ViewerStagePositionEventArgs> StagePointSelectionCompleted;

        public event EventHandler InteractionCancelled;

        public void RequestAreaSelection()
        {
            AreaSelectionRequested?.Invoke(this, EventArgs.Empty);
            requested = nameof(AreaSelectionCompleted);
        }

        public void RequestLineSelect()
        {
            LineSelectRequested?.Invoke(this, EventArgs.Empty);
            requested = nameof(LineSelectCompleted);
        }

        public void RequestFreeHandLine()
        {
            FreeHandLineRequested?.Invoke(this, EventArgs.Empty);
            requested = nameof(FreeHandLineCompleted);
        }

        public void RequestStagePoint(StagePointGraphic graphic)
        {
            StagePointRequested?.Invoke(this, graphic);
            requested = nameof(StagePointSelectionCompleted);
        }

        public void NotifyAreaSelectionComplete(AreaSelectionDetails details)
        {
            AreaSelectionCompleted?.Invoke(this, details);
            ResetToDefaultControl(nameof(AreaSelectionCompleted));
        }

        public void NotifyLineSelectComplete(LineSelectEventArgs line)
        {
            LineSelectCompleted?.Invoke(this, line);
            ResetToDefaultControl(nameof(LineSelectCompleted));
        }

        public void NotifyFreeHandLineComplete(FreeHandStageCoordinates coordinates)
        {
            FreeHandLineCompleted?.Invoke(this, coordinates);
            ResetToDefaultControl(nameof(FreeHandLineCompleted));
        }

        public void NotifyStagePointSelectionComplete(ViewerStagePositionEventArgs stagePoint)
        {
            StagePointSelectionCompleted?.Invoke(this, stagePoint);
        }

        /// <summary>Reports a cancel only for a pending request left unfinished: not for the tool change that a request itself causes, nor for the return to the default tool after it is drawn.</summary>
        public void NotifyCurrentViewerInteractionCancelled()
        {
            if (requested != null)
            {
                requested = null;
                InteractionCancelled?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ResetToDefaultControl(string completed)
        {
            if (requested == completed)
            {
                requested = null;
                MapsServices.GetService<IDispatcherService>().BeginInvoke(() => ResetToDefaultControlRequested?.Invoke(this, EventArgs.Empty));
            }
        }
    }
}

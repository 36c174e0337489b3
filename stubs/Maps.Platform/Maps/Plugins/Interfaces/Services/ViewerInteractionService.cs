// Stand-in for the plug-in framework's viewer interactions: a plug-in requests an area, line, free-hand line or
// stage point (the viewer switches to the matching tool); what the user draws in the viewer is passed back to the
// requester, after which the viewer is asked to return to its default tool. A cancelled interaction is reported too.
using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerInteractionService : IViewerInteractionService
    {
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
        }

        public void RequestLineSelect()
        {
            LineSelectRequested?.Invoke(this, EventArgs.Empty);
        }

        public void RequestFreeHandLine()
        {
            FreeHandLineRequested?.Invoke(this, EventArgs.Empty);
        }

        public void RequestStagePoint(StagePointGraphic graphic)
        {
            StagePointRequested?.Invoke(this, graphic);
        }

        public void NotifyAreaSelectionComplete(AreaSelectionDetails details)
        {
            AreaSelectionCompleted?.Invoke(this, details);
            ResetToDefaultControl();
        }

        public void NotifyLineSelectComplete(LineSelectEventArgs line)
        {
            LineSelectCompleted?.Invoke(this, line);
            ResetToDefaultControl();
        }

        public void NotifyFreeHandLineComplete(FreeHandStageCoordinates coordinates)
        {
            FreeHandLineCompleted?.Invoke(this, coordinates);
            ResetToDefaultControl();
        }

        public void NotifyStagePointSelectionComplete(ViewerStagePositionEventArgs stagePoint)
        {
            StagePointSelectionCompleted?.Invoke(this, stagePoint);
        }

        public void NotifyCurrentViewerInteractionCancelled()
        {
            InteractionCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void ResetToDefaultControl()
        {
            ResetToDefaultControlRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}

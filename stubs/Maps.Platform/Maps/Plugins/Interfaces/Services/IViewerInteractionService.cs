// Stand-in for the plug-in framework's viewer interactions: a plug-in asks the viewer for an area, a line, a
// free-hand line or a stage point, and the viewer reports back what the user drew.
using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerInteractionService
    {
        event EventHandler AreaSelectionRequested;

        event EventHandler LineSelectRequested;

        event EventHandler FreeHandLineRequested;

        event EventHandler<StagePointGraphic> StagePointRequested;

        event EventHandler ResetToDefaultControlRequested;

        void RequestAreaSelection();

        void RequestLineSelect();

        void RequestFreeHandLine();

        void RequestStagePoint(StagePointGraphic graphic);

        void NotifyAreaSelectionComplete(AreaSelectionDetails details);

        void NotifyLineSelectComplete(LineSelectEventArgs line);

        void NotifyFreeHandLineComplete(FreeHandStageCoordinates coordinates);

        void NotifyStagePointSelectionComplete(ViewerStagePositionEventArgs stagePoint);

        void NotifyCurrentViewerInteractionCancelled();
    }
}

// Stand-in for the plug-in framework's objects that plug-ins draw in the viewer, and the viewer cursor outline.
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerObjectsService
    {
        void SetCursorGraphics(StagePointGraphic graphics);

        void ResetCursorGraphics();
    }
}

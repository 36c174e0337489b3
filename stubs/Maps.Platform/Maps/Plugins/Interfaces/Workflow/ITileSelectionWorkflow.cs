// Stand-in for the plug-in framework's tile selection workflow, which plug-ins start to let the user pick tiles.
using System;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface ITileSelectionWorkflow : IWorkflow
    {
        void StartTileSelection(ITileLayer tileLayer, string autofunctionName, ISelectedTileList selectedTileList, Func<string, bool> validateName);
    }
}

// Stand-in for the plug-in framework's holder initialization workflow type, by which plug-ins ask the workflow service for it
// and open or start the initialization of the current holder from the layers that show its fiducials.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IHolderInitializationWorkflow : IWorkflow
    {
        void OpenInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList);

        void StartInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList);
    }
}

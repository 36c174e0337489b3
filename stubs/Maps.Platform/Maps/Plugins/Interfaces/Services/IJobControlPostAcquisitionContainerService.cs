// Stand-in for the plug-in framework's post-acquisition actions that plug-ins offer to the job queue.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IJobControlPostAcquisitionContainerService
    {
        event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;

        /// <summary>The actions of a plug-in by name; each takes the requested activation and returns whether it is active.</summary>
        IDictionary<string, Func<bool?, bool>> GetPostAcquisitionActions(Guid pluginGuid);
    }
}

// Stand-in for the plug-in framework's post-acquisition actions: no plug-in here offers one, so each plug-in's
// list is empty and no activation changes.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public class JobControlPostAcquisitionContainerService : IJobControlPostAcquisitionContainerService
    {
        public event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;

        public IDictionary<string, Func<bool?, bool>> GetPostAcquisitionActions(Guid pluginGuid)
        {
            return new Dictionary<string, Func<bool?, bool>>();
        }
    }
}

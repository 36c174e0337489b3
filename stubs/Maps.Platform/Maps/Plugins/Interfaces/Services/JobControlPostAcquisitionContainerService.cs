// Stand-in for the plug-in framework's post-acquisition actions: plug-ins add named actions; switching one on
// or off runs it and reports the change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.Interfaces.Services
{
    public class JobControlPostAcquisitionContainerService : IJobControlPostAcquisitionContainerService
    {
        private readonly Dictionary<Guid, Dictionary<string, Func<bool?, bool>>> actions = new Dictionary<Guid, Dictionary<string, Func<bool?, bool>>>();

        public event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;

        /// <summary>Adds a plug-in's action; it takes the requested activation (null to ask) and returns whether it is active.</summary>
        public void AddPostAcquisitionAction(Guid pluginGuid, string name, Func<bool?, bool> action)
        {
            if (!actions.TryGetValue(pluginGuid, out var pluginActions))
            {
                actions[pluginGuid] = pluginActions = new Dictionary<string, Func<bool?, bool>>();
            }
            pluginActions[name] = action;
        }

        public IDictionary<string, Func<bool?, bool>> GetPostAcquisitionActions(Guid pluginGuid)
        {
            return actions.TryGetValue(pluginGuid, out var pluginActions)
                ? pluginActions.ToDictionary(a => a.Key, a => a.Value)
                : new Dictionary<string, Func<bool?, bool>>();
        }

        /// <summary>Switches the action on or off and reports it.</summary>
        public void SetActive(Guid pluginGuid, string name, bool active)
        {
            bool isActive = actions[pluginGuid][name](active);
            PostAcquisitionActivationChanged?.Invoke(this, new PostAcquisitionEventArgs(name, pluginGuid, isActive));
        }
    }
}

// Stand-in for the application core's holder manager: keeps the holder definitions it is given, always including
// the empty "no holder" definition, and offers each plug-in the ones that fit it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.HolderManager
{
    public class HolderManager : IHolderManager, IHolderManagerService, IHolderDefinitonManager
    {
        private readonly List<HolderDefinition> holders = new List<HolderDefinition>();

        public HolderManager(IEnumerable<HolderDefinition> holderDefinitions)
        {
            holders.Add(HolderDefinition.GetEmptyHolderDefinition());
            holders.AddRange(holderDefinitions.Where(h => !h.IsEmpty));
        }

        public IHolderManager GetHolderManager()
        {
            return this;
        }

        public Dictionary<Guid, HolderDefinition> GetHoldersAvailableToPlugin(Guid pluginGuid)
        {
            return holders.Where(h => h.IsPluginSupported(pluginGuid)).ToDictionary(h => h.Guid);
        }

        public HolderDefinition GetHolderTypeByGuid(Guid guid)
        {
            return holders.FirstOrDefault(h => h.Guid == guid);
        }
    }
}

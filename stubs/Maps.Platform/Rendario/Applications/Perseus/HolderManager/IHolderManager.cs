// Stand-in for the application core's holder manager: the holder definitions known to the application.
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.HolderManager
{
    public interface IHolderManager
    {
        Dictionary<Guid, HolderDefinition> GetHoldersAvailableToPlugin(Guid pluginGuid);

        HolderDefinition GetHolderTypeByGuid(Guid guid);
    }
}

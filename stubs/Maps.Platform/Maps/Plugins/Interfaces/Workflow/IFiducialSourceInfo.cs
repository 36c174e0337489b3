// Stand-in for the plug-in framework's pairing of a holder fiducial with the layer that shows it.
using System;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IFiducialSourceInfo
    {
        FiducialInfo FiducialInfo { get; }

        Guid LayerGuid { get; }
    }
}

// Stand-in for the plug-in framework's pairing of a holder fiducial with the layer that shows it.
using System;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces.Workflow
{
    public class FiducialSourceInfo : IFiducialSourceInfo
    {
        public FiducialSourceInfo(FiducialInfo fiducialInfo, Guid layerGuid)
        {
            FiducialInfo = fiducialInfo;
            LayerGuid = layerGuid;
        }

        public FiducialInfo FiducialInfo { get; }

        public Guid LayerGuid { get; }
    }
}

// Stand-in for the application core's group of a holder's fiducial layers and their target images.
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderFiducialLayer : LayerGroup
    {
        private readonly HolderLayer holder;

        public HolderFiducialLayer(HolderLayer holder)
        {
            this.holder = holder;
        }

        /// <summary>The target image layers of the holder's fiducials that have one.</summary>
        public IEnumerable<ImageLayer> TargetImages()
        {
            return holder.Fiducials.Select(fiducial => fiducial.FiducialImageLayer).Where(image => image != null);
        }
    }
}

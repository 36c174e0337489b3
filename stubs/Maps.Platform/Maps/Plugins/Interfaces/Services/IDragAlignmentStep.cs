// Stand-in for the plug-in framework's drag alignment step of the alignment workflows.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDragAlignmentStep
    {
        void BeginDragAlignment(IList<ILayer> targetLayers, bool applyingTransformation);

        void ReturnFromFine(IList<ILayer> layers, bool cancelled, bool applyingTransformation);

        void EndDragAlignment(bool cancelled);
    }
}

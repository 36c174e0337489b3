using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;

namespace Maps.UI.Workflows.Interfaces
{
    public interface ISelectionLayerStep
    {
        void RefreshLayers();

        void EndSelection();

        /// <summary>
        /// The prviously selected layers need to be stored because they can only be retrieved
        /// from the active viewer.  The ViewWhileAlignmentStep doesn't have the active viewer, 
        /// but the ViewerStep still can have layer visibility changed 
        /// (if the ViewWhileAlignmentCheckbox state is changed).
        /// 
        /// These need to be stored until the AlignmentSelectionStep to be used, and then cleared.
        /// </summary>
        /// <param name="previouslySelectedLayers"></param>
        void SetPreviousSelectedLayers(IList<ILayer> previouslySelectedLayers);

        /// <summary>
        /// The result depends on the alignment type being used.
        /// </summary>
        IList<ILayer> GetSelectedLayersForAlignment(AlignmentType alignmentType);
    }
}

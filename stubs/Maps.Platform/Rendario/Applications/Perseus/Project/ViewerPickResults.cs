// Stand-in for the application core's result of a pick in the viewer: the layers hit, the top one first.
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public class ViewerPickResults
    {
        public List<ViewerPickLayer> Layers { get; } = new List<ViewerPickLayer>();
    }
}

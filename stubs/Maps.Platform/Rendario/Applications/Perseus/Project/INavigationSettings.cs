// Stand-in for the application core's navigation camera settings: the alignment of the navigation image.
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public interface INavigationSettings
    {
        IList<TransformData> NavigationImageAlignment { get; set; }
    }
}

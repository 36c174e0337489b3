// Stand-in for the application core's layer that holds other layers.
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerGroup : ILayer
    {
        ObservableCollection<ILayer> Layers { get; }
    }
}

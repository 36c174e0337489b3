// Stand-in for the plug-in framework's fine slider, the inner slider of an accurate slider.
using System.Windows.Controls;

namespace Maps.Plugins.Interfaces.Services
{
    public class FineSlider : Slider
    {
    }
}

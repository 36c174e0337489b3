// Stand-in for the plug-in framework's helper that keeps sliders on the full range of their view model: it
// records which slider is forced for which view model.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Maps.Plugins.Interfaces.Services
{
    public class SliderFullRangeSupport
    {
        private readonly Dictionary<FrameworkElement, INotifyPropertyChanged> forced = new Dictionary<FrameworkElement, INotifyPropertyChanged>();

        public void StartForcingFullRange(INotifyPropertyChanged viewModel, FrameworkElement slider)
        {
            forced[slider] = viewModel;
        }
    }
}

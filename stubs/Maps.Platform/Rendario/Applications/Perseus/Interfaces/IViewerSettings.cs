// Stand-in for the application core's viewer settings.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IViewerSettings : INotifyPropertyChanged
    {
        Color CursorColor { get; set; }

        /// <summary>The index of the chosen input profile.</summary>
        int InputsProfile { get; set; }

        /// <summary>The names of the input profiles by index (as text).</summary>
        Dictionary<string, string> InputProfiles { get; }

        bool Use360ScanRotationFormat { get; set; }

        double HolderAreasOpacity { get; set; }
    }
}

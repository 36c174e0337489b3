// Stand-in for the application core's settings of the font of the viewer's labels.
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IViewerFontSettings : INotifyPropertyChanged
    {
        string FontFamily { get; set; }

        int FontSize { get; set; }

        bool BoldText { get; set; }

        bool ItalicText { get; set; }
    }
}

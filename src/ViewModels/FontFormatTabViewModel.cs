/*
 * Keeps a FontFormatViewModel for the currently selected layer: on each selection change, a layer
 * that supports font formatting gets a default format from the viewer font settings if it has
 * none, and a new view model around that format is published with a change notification.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class FontFormatTabViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public FontFormatViewModel FontFormatViewModel { get; private set; }

        public FontFormatTabViewModel()
        {
            // Subscribed for the object's whole lifetime; FontFormatViewModel stays null until the
            // first qualifying selection.
            MapsServices.GetService<ISelectionService>().CurrentLayerChanged += CurrentLayerChanged;
        }

        /// <summary>
        /// A selection that is not a font-format layer, or an event from another sender type,
        /// leaves the previous view model in place.
        /// </summary>
        private void CurrentLayerChanged(object sender, System.EventArgs eventArgs)
        {
            var ctrl = sender as ISelectionService;
            if (ctrl != null)
            {
                var layer = ctrl.CurrentLayer as IFontFormatLayer;
                if (layer != null)
                {
                    if (layer.FontFormat == null)
                    {
                        var fontSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IViewerFontSettings>();
                        layer.FontFormat = new FontFormat(fontSettings.FontFamily, fontSettings.FontSize, fontSettings.BoldText, fontSettings.ItalicText);
                    }
                    FontFormatViewModel = new FontFormatViewModel(layer.FontFormat);
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FontFormatViewModel)));
                }
            }
        }
    }
}

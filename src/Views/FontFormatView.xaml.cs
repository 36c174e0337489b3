/*
 * Defines a view that derives from UserControlBase; its constructor only builds the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Maps.Plugins.Views;
namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for FontFormatView.xaml
    /// </summary>
    public partial class FontFormatView : UserControlBase
    {
        public FontFormatView()
        {
            this.InitializeComponent();
        }
    }
}

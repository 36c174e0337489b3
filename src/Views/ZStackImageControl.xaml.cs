/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ZStackImageControl.xaml
    /// </summary>
    public partial class ZStackImageControl : UserControl
    {
        public ZStackImageControl()
        {
            InitializeComponent();
        }
    }
}

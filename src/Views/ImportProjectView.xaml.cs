/*
 * Code-behind for the import-project view. It loads its XAML and hooks Unloaded only so that the
 * handler can unhook itself on the first unload.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    public partial class ImportProjectView 
    {
        public ImportProjectView()
        {
            InitializeComponent();
            Unloaded += ImportProjectView_Unloaded;
        }

        private void ImportProjectView_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= ImportProjectView_Unloaded;
        }
    }
}

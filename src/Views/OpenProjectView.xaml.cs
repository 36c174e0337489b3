using System.Windows.Controls;
using System.Windows.Input;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// The "open project" dialog
    /// </summary>
    public partial class OpenProjectView
    {
        public OpenProjectView()
        {
            // The dialog is built entirely in XAML.
            InitializeComponent();
        }        

        /// <summary>
        /// Opens the project whose item was double-clicked; the item takes the mouse-down, so a
        /// binding on the list never sees the double-click.
        /// </summary>
        private void ProjectItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((ListViewItem)sender).IsSelected = true;
            ICommand command = ((OpenProjectViewModel)DataContext).OpenProjectCommand;
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}

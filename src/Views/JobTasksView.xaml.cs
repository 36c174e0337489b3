/*
 * Code-behind for the job task list, whose collection view filter hides finished tasks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Maps.UI.ViewModels.JobControlViewModels;

namespace Maps.UI.Views
{
    public partial class JobTasksView : UserControl
    {
        public JobTasksView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Items are expected to be JobTaskViewModel instances. Only tasks that are not Completed
        /// pass.
        /// </summary>
        private void jobTasksCollection_Filter(object sender, FilterEventArgs e)
        {
            var task = e.Item as JobTaskViewModel;
            e.Accepted = !task.Completed;
        }
    }
}

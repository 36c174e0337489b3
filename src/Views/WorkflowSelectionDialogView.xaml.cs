using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// The workflow choice of WorkflowSelectionDialogViewModel; XAML-only view.
    /// </summary>
    public partial class WorkflowSelectionDialogView : UserControl
    {
        public WorkflowSelectionDialogView()
        {
            this.InitializeComponent();
        }
    }
}

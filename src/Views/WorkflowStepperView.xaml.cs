using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// A visual element that is used as a button to manipulate information on the state of a workflow.
    /// </summary>
    public partial class WorkflowStepperView : Border
    {
        /// <summary>
        /// Border whose single child is the workflow expand button.
        /// </summary>
        public WorkflowStepperView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for DragDropIndicator.xaml
    /// </summary>
    public partial class DragDropIndicator : Canvas
    {
        /// <summary>
        /// Derives from Canvas, so the XAML root must also be a Canvas.
        /// </summary>
        public DragDropIndicator()
        {
            InitializeComponent();
        }
    }
}

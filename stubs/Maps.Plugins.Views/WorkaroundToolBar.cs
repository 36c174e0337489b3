// Stand-in for the plug-in framework's tool bar: a tool bar.
using System.Windows.Controls;

namespace Maps.Plugins.Views
{
    public class WorkaroundToolBar : ToolBar
    {
    }
}

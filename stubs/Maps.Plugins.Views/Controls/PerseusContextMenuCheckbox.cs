// Stand-in for the plug-in framework's check box in context menus: a check box.
using System.Windows.Controls;

namespace Maps.Plugins.Views.Controls
{
    public class PerseusContextMenuCheckbox : CheckBox
    {
    }
}

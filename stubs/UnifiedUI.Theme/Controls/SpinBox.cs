// Stand-in for the unified UI spin box: a text box.
using System.Windows.Controls;

namespace UnifiedUI.Controls
{
    public class SpinBox : TextBox
    {
    }
}

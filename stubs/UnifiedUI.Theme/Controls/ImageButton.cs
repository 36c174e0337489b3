// Stand-in for the unified UI image button: a button.
using System.Windows.Controls;

namespace UnifiedUI.Controls
{
    public class ImageButton : Button
    {
    }
}

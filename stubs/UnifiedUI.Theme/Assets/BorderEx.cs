// Stand-in for the unified UI panel border: a border.
using System.Windows.Controls;

namespace UnifiedUI.Assets
{
    public class BorderEx : Border
    {
    }
}

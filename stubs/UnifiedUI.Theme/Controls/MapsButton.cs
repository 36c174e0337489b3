// Stand-in for the unified UI button of the application: a smart button.
namespace UnifiedUI.Controls
{
    public class MapsButton : SmartButton
    {
    }
}

// Stand-in for the unified UI fine slider inside an accurate slider: a slider whose template has a floating panel
// (PART_FloatingPanel) with a text box (PART_FloatingTextbox) beside its track.
using System.Windows;
using System.Windows.Controls;

namespace UnifiedUI.Controls
{
    [TemplatePart(Name = "PART_FloatingPanel", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_FloatingTextbox", Type = typeof(TextBox))]
    public class FineSlider : Slider
    {
        static FineSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FineSlider), new FrameworkPropertyMetadata(typeof(FineSlider)));
        }
    }
}

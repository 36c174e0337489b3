/*
 * Contract for a view model that drives one histogram slider. It holds a gray range from GrayMin
 * to GrayMax, moved within RangeMin to RangeMax by small and large steps, along with title,
 * LutName, inversion and close controls.
 */
using System.Windows.Media;
using Rendario.Types;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels
{
    public interface IHistogramSliderViewModel
    {
        string Title { get; }
        Color TitleTextColor { get; }
        Color SliderMaxColor { get; }
        string LutName { get; }
        double GrayMax { get; set; }
        double GrayMin { get; set; }
        double RangeMax { get; }
        double RangeMin { get; }
        double SmallChange { get; }
        double LargeChange { get; }
        IHistogram Histogram { get; }
        IMapsCommand CloseCommand { get; }
        bool CloseButtonIsVisible { get; }
        bool ParametricHistogram { get; set; }
        bool IsInverted { get; set; }
        bool IsInvertedIsVisible { get; }
        Percentage HistogramPercentage { get; set; }
    }
}
